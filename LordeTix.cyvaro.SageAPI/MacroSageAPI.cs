/*
 * Runs as a Sage Office Line macro step and, based on a function name, picks one of four jobs:
 * updating table rows, inserting a row, pricing an article, or printing a document. Execute first
 * calls Init from SageAPIMacroBase, which builds the _item record that GetFunctionName,
 * GetParameter and the result setters all use, then resolves the function name and runs the
 * matching branch. Each branch reads its settings through the base helpers, hands the work to
 * DBHelper, BelegHelper or BelegPrinthelper over one shared Context, and writes results back into
 * _item variables. Exceptions cancel the macro, and the message goes both to cancelMessage and to
 * _item.
 */
using System;
using Sagede.OfficeLine.Shared.RealTimeData.MacroProcess;
using Sagede.Shared.RealTimeData.Common;
using System.Collections.Generic;
using Sagede.Core.Data;
using Sagede.OfficeLine.Wawi.Tools;

namespace LordeTix.cyvaro.SageAPI
{

    public class MacroSageAPI : SageAPIMacroBase
    {
        /// <summary>
        /// Always returns the incoming parameters; results travel through _item, and failure
        /// through cancel and cancelMessage. An unknown function name does nothing and is not
        /// treated as an error.
        /// </summary>
        protected override NamedParameters Execute(NamedParameters parameters, ref bool cancel, ref string cancelMessage)
        {
            cancel = false;
            cancelMessage = string.Empty;

            try
            {
                TraceLog.LogVerbose("MacroSageAPI");
                // One Context per call, built from the macro's Mandant and application date and
                // year, is shared by every helper and disposed when the branch finishes.
                using (var context = new Context(base.Mandant, base.Context.ApplicationDate, base.Context.ApplicationYear))
                {
                    // Init must run before GetFunctionName and GetParameter, which read _item and
                    // the named parameters it stores.
                    Init(parameters);

                    string functionName = GetFunctionName();

                    if (functionName == MyConstants.Macro_Update)
                    {
                        TraceLog.LogVerbose("Execute Macro " + MyConstants.Macro_Update);

                        string table = GetParameter("Table");
                        TraceLog.LogVerbose("Tabelle " + table);

                        var keyFields = GetParameterList("KeyFields");
                        TraceLog.LogVerbose("KeyFields " + GetParameter("KeyFields"));

                        var updateFields = GetParameterList("UpdateFields");
                        TraceLog.LogVerbose("Fields " + GetParameter("UpdateFields"));

                        var ignoreFields = GetParameterList("IgnoreFields");
                        TraceLog.LogVerbose("ignoreFields " + GetParameter("IgnoreFields"));

                        var dbhelper = new DBHelper(context);

                        // Field values come from the record's JSON, while the three lists name the
                        // key columns, the columns to write and those to skip.
                        dbhelper.Update(table, keyFields, updateFields, ignoreFields, _item.GetFelderFromJSON(true));

                        TraceLog.LogVerbose("Macro erfolgreich Update Tabelle " + table);
                    }
                    else if (functionName == MyConstants.Macro_Insert)
                    {
                        TraceLog.LogVerbose("Execute Macro " + MyConstants.Macro_Insert);

                        string table = GetParameter("Table");
                        TraceLog.LogVerbose("Tabelle " + table);

                        string autoField = GetParameter("AutoIDField");
                        TraceLog.LogVerbose("AutoIDField " + autoField);

                        string tanField = GetParameter("TanField");
                        TraceLog.LogVerbose("TanField " + tanField);

                        var insertFields = GetParameterList("InsertFields");
                        TraceLog.LogVerbose("Fields " + GetParameter("InsertFields"));

                        var ignoreFields = GetParameterList("IgnoreFields");
                        TraceLog.LogVerbose("ignoreFields " + GetParameter("IgnoreFields"));

                        var dbhelper = new DBHelper(context);

                        int? autoID;
                        int? tan;
                        // autoField and tanField go by reference, so DBHelper may change the
                        // names, and the values written back below use those possibly changed
                        // names.
                        dbhelper.Insert(table, ref autoField, ref tanField, insertFields, ignoreFields, _item.GetFelderFromJSON(true), out autoID, out tan);

                        // Each generated value is stored only when DBHelper reported one;
                        // otherwise the variable keeps its previous value.
                        if (autoID != null)
                        {
                            _item.SetVariableValue(autoField, StaticConvert.AsString(autoID));
                        }

                        if (tan != null)
                        {
                            _item.SetVariableValue(tanField, StaticConvert.AsString(tan));
                        }
                        TraceLog.LogVerbose($"Macro erfolgreich Insert Tabelle {table} AutoID {autoID} Tan {tan}");
                    }
                    else if (functionName == MyConstants.Macro_Preisermittlung)
                    {
                        TraceLog.LogVerbose("Execute Macro " + MyConstants.Macro_Preisermittlung);

                        var artikelnummer = GetParameter("Artikelnummer");
                        TraceLog.LogVerbose("Artikelnummer " + artikelnummer);

                        var AuspraegungID = StaticConvert.AsInteger(GetParameter("AuspraegungID"));
                        TraceLog.LogVerbose($"AuspraegungID {AuspraegungID}");


                        var kto = GetParameter("Kto");
                        TraceLog.LogVerbose("Kto " + kto);

                        var belegdatum = StaticConvert.AsDateTimeOrNull(GetParameter("Belegdatum"));
                        TraceLog.LogVerbose($"Kto {belegdatum}");

                        var menge = StaticConvert.AsDecimal(GetParameter("Menge"));
                        TraceLog.LogVerbose($"Menge {menge}");

                        var vk = StaticConvert.AsBoolean(GetParameter("VK"), true);
                        TraceLog.LogVerbose($"VK {vk}");

                        // The target variable names come from FunctionManager for this record,
                        // keyed by Einzelpreis, Gesamtpreis and Rabatt.
                        var FieldsVK = FunctionManager.GetFieldName(_item, "Einzelpreis");
                        var FieldsVKSum = FunctionManager.GetFieldName(_item, "Gesamtpreis");
                        var FieldsVKRabatt = FunctionManager.GetFieldName(_item, "Rabatt");

                        var belegHelper = new BelegHelper(context);

                        decimal einzelpreis = 0;
                        decimal rabatt = 0;
                        // Both values start at zero and are filled by reference, so if the helper
                        // sets neither, zero prices are written.
                        belegHelper.GetVKEinzelpreis(vk, artikelnummer, AuspraegungID, kto, belegdatum, menge, ref einzelpreis, ref rabatt);

                        _item.SetVariableValue(FieldsVK, StaticConvert.AsString(einzelpreis));
                        // The total is unit price times quantity, e.g. 12.50 and 4 give 50.00; the
                        // discount goes to its own field and is not subtracted here.
                        _item.SetVariableValue(FieldsVKSum, StaticConvert.AsString(einzelpreis * menge));
                        _item.SetVariableValue(FieldsVKRabatt, StaticConvert.AsString(rabatt));

                        TraceLog.LogVerbose($"Macro erfolgreich Einzelpreis {einzelpreis} Rabatt {rabatt}");
                    }
                    else if (functionName == MyConstants.Macro_Belegdruck)
                    {
                        TraceLog.LogVerbose("Execute Macro " + MyConstants.Macro_Belegdruck);

                        // This branch reads its settings straight from _item, so values in
                        // _Parameter1 or in named macro parameters are not consulted.
                        var belegid = _item.GetParameterInteger("BelID");
                        TraceLog.LogVerbose($"BelID {belegid}");

                        var vk = _item.GetParameterBoolean("VK");
                        TraceLog.LogVerbose($"VK {vk}");

                        var filename = _item.GetParameterString("Filename");
                        TraceLog.LogVerbose("Filename " + filename);

                        var directory = _item.GetParameterString("Directory");
                        TraceLog.LogVerbose("Directory " + directory);

                        var preview = _item.GetParameterBooleanOrNull("Preview");
                        TraceLog.LogVerbose($"Preview {preview}");

                        var printername = _item.GetParameterString("Printer");
                        TraceLog.LogVerbose("Printer " + printername);

                        var reportname = _item.GetParameterString("Reportname");
                        TraceLog.LogVerbose("Reportname " + reportname);

                        using (var printHelper= new BelegPrinthelper(context,  _item.GetAuthToken()))
                        {
                            List<string> aFiles = null;
                            bool ok = printHelper.Print(belegid, vk ? (int)Erfassungsart.VKLieferung : (int)Erfassungsart.EKLieferung, out aFiles, filename, directory, reportname);
                            if (ok)
                            {
                                if (aFiles != null && aFiles.Count > 0)
                                {
                                    // Only the first created file is reported back as APIResult.
                                    _item.APIResult = aFiles[0];
                                }

                                // Printing to the named printer happens only when Preview is
                                // explicitly false; a missing Preview reads as null and counts as
                                // a preview, so nothing is sent.
                                if (!(preview ?? true))
                                {
                                    printHelper.PrintPDF(aFiles, printername);
                                }
                            }
                            TraceLog.LogVerbose($"Macro erfolgreich {ok} erzeugte Reportdateien {aFiles.MakeCSV(Environment.NewLine)}");
                        }
                    }
                   
                }
                return parameters;
            }
            catch (Exception ex)
            {
                // cancel tells the macro engine to stop; the short message goes to cancelMessage
                // and the full exception log into _item.
                cancel = true;
                cancelMessage = ex.Message;
                TraceLog.LogException(ex);

                // _item is null when Init itself failed, so the detailed log can be attached only
                // if Init got past creating it.
                if (_item != null)
                {
                    _item.Message = TraceLog.BuildExceptionLog(ex);
                }

                return parameters;
            }
        }

    }


}
