/*
 * Dispatches server plugin calls, by function name, to helpers for table updates and inserts,
 * price lookup, document generation and report printing. Execute checks the name against
 * MyConstants.SageAPI_Functions_Execute and reads the chosen branch's parameters and JSON
 * variables from the ServerPluginItem. It then runs one helper and writes outputs back into the
 * item's variables or into the ref result. In the printing branches, Preview returns a generated
 * PDF path in result and Print sends the files to a printer. GetFieldName resolves which item
 * variable receives a computed price value.
 */
using Sagede.OfficeLine.Engine;
using Sagede.OfficeLine.Shared;
using Sagede.OfficeLine.Wawi.Tools;
using Sagede.Shared.RealTimeData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Lifetime;
using System.Text.RegularExpressions;

namespace LordeTix.cyvaro.SageAPI
{
    internal class FunctionManager : ContextObject
    {
        /// <summary>
        /// Marker that GetFieldName looks for before extracting a bare variable name with
        /// _fieldsMatcher.
        /// </summary>
        private const string _fieldPrefix = "[$Field:";

        public FunctionManager(Context context): base(context) { }

        /// <summary>
        /// Returns false when the function name is not in the allowed list or has no case below.
        /// Returns true when a branch ran, even if a helper only reported a problem through
        /// Context.ErrorMessage.
        /// </summary>
        public bool Execute(ServerPluginItem item, ref string result, ref string resultMessage)
        {
            if (!MyConstants.SageAPI_Functions_Execute.Contains(item.FunctionName)) return false;

            TraceLog.LogVerbose($"Execute Function {item.FunctionName}");
            switch (item.FunctionName)
            {
                case "SageAPI.Update":
                    {
                        string Tabelle = item.GetParameter("Table");
                        TraceLog.LogVerbose($"Tabelle {Tabelle}");
                        // GetParameterList supplies the parsed list, and the raw parameter string
                        // is logged alongside so the trace shows the value as it was supplied.
                        List<string> keyFields = item.GetParameterList("KeyFields");
                        TraceLog.LogVerbose($"KeyFields {item.GetParameter("KeyFields")}");
                        List<string> fields = item.GetParameterList("UpdateFields");
                        TraceLog.LogVerbose($"Fields {item.GetParameter("UpdateFields")}");
                        List<string> ignoreFields = item.GetParameterList("IgnoreFields");
                        TraceLog.LogVerbose($"ignoreFields {item.GetParameter("IgnoreFields")}");
                        new DBHelper(Context).Update(Tabelle, keyFields, fields, ignoreFields, item.GetFelderFromJSON(true));
                        TraceLog.LogVerbose($"Macro erfolgreich Update Tabelle {Tabelle}");
                    }
                    break;

                case "SageAPI.Insert":
                    {
                        string Tabelle = item.GetParameter("Table");
                        TraceLog.LogVerbose($"Tabelle {Tabelle}");
                        string autoIDField = item.GetParameter("AutoIDField");
                        TraceLog.LogVerbose($"AutoIDField {autoIDField}");
                        string tanField = item.GetParameter("TanField");
                        TraceLog.LogVerbose($"TanField {tanField}");
                        List<string> fields = item.GetParameterList("InsertFields");
                        TraceLog.LogVerbose($"Fields {item.GetParameter("InsertFields")}");
                        List<string> ignoreFields = item.GetParameterList("IgnoreFields");
                        TraceLog.LogVerbose($"ignoreFields {item.GetParameter("IgnoreFields")}");
                        // autoIDField and tanField are passed by ref, so Insert may change the
                        // variable names used below to store the new values.
                        new DBHelper(Context).Insert(Tabelle, ref autoIDField, ref tanField, fields, ignoreFields, item.GetFelderFromJSON(true), out int? newID, out int? newTan);
                        // Each new value is written back only when Insert produced one; otherwise
                        // the item's variable keeps its previous value.
                        if( newID != null )
                            item.SetVariableValueJSON(autoIDField, newID);
                        if (newTan != null)
                            item.SetVariableValueJSON(tanField, newTan);
                        TraceLog.LogVerbose($"Macro erfolgreich Insert Tabelle {Tabelle} AutoID {newID} Tan {newTan}");
                    }
                    break;

                case "SageAPIFunction.Preisermittlung":
                    {
                        // Inputs come from the item's JSON variables. VK is a parameter that
                        // defaults to true here, while the print branches default it to false.
                        string Artikelnummer = item.GetVariableFromJSON<string>("Artikelnummer");
                        TraceLog.LogVerbose($"Artikelnummer {Artikelnummer}");
                        int AuspraegungID = item.GetVariableFromJSON<int>("AuspraegungID");
                        TraceLog.LogVerbose($"AuspraegungID {AuspraegungID}");
                        string Kto = item.GetVariableFromJSON<string>("Kto");
                        TraceLog.LogVerbose($"Kto {Kto}");
                        DateTime? Belegdatum = item.GetVariableFromJSON<DateTime?>("Belegdatum");
                        TraceLog.LogVerbose($"belegdatum {Belegdatum}");
                        decimal Menge = item.GetVariableDecimal("Menge");
                        TraceLog.LogVerbose($"Menge {Menge}");
                        bool vk = item.GetParameterBoolean("VK", true);
                        TraceLog.LogVerbose($"VK {vk}");

                        // The target variables are resolved before pricing, so a missing or
                        // unknown one throws before BelegHelper is called.
                        string einzelpreisField = GetFieldName(item, "Einzelpreis");
                        string gesamtpreisField = GetFieldName(item, "Gesamtpreis");
                        string rabattField = GetFieldName(item, "Rabatt");
                        decimal einzelpreis = 0;
                        decimal rabatt = 0;
                        new BelegHelper(Context).GetVKEinzelpreis(vk, Artikelnummer, AuspraegungID, Kto, Belegdatum, Menge, ref einzelpreis, ref rabatt);
                        item.SetVariableValueJSON(einzelpreisField, einzelpreis);
                        // The total is the unit price times the quantity, for example 2.50 × 4 =
                        // 10.00. The discount returned by the helper is stored separately and is
                        // not part of this product.
                        item.SetVariableValueJSON(gesamtpreisField, einzelpreis * Menge);
                        item.SetVariableValueJSON(rabattField, rabatt);
                        TraceLog.LogVerbose($"Macro erfolgreich Einzelpreis {einzelpreis} Rabatt {rabatt}");
                    }
                    break;

                case "SageAPIFunction.Belegdruck":
                    {
                        int belID = item.GetParameterInteger("BelID");
                        TraceLog.LogVerbose($"BelID {belID}");
                        bool vk = item.GetParameterBoolean("VK", false);
                        TraceLog.LogVerbose($"VK {vk}");
                        string fileName = item.GetParameterString("Filename");
                        TraceLog.LogVerbose($"Filename {fileName}");
                        string directory = item.GetParameterString("Directory");
                        TraceLog.LogVerbose($"Directory {directory}");
                        bool preview = item.GetParameterBoolean("Preview", false);
                        TraceLog.LogVerbose($"Preview {preview}");
                        bool print = item.GetParameterBoolean("Print", false);
                        TraceLog.LogVerbose($"Print {print}");
                        string printer = item.GetParameterString("Printer");
                        TraceLog.LogVerbose($"Printer {printer}");
                        string reportname = item.GetParameterString("Reportname");
                        TraceLog.LogVerbose($"Reportname {reportname}");
							
                        using (var helper = new BelegPrinthelper(Context, item.GetAuthToken()))
                        {
                            List<string> generatedFiles = null;
                            // VK selects Erfassungsart.VKLieferung, otherwise EKLieferung, as the
                            // document type passed to Print.
                            bool printed = helper.Print(belID, vk ? (int)Erfassungsart.VKLieferung : (int)Erfassungsart.EKLieferung, out generatedFiles, fileName, directory, reportname);
                            // Preview and Print act only when printing succeeded and a file list
                            // came back. Preview returns just the first file, while Print sends
                            // every file in the list.
                            if (printed && generatedFiles != null)
                            {
                                if (preview && generatedFiles.Count > 0)
                                {
                                    result = generatedFiles[0];
                                }

                                if (print)
                                {
                                    helper.PrintPDF(generatedFiles, printer);
                                }
                            }
                            TraceLog.LogVerbose($"Macro Function erfolgreich {printed} erzeugte Reportdateien {generatedFiles.MakeCSV()}");
                        }
                        break;
                    }
                case "SageAPIFunction.Beleggenerierung":
                    {
                        string fileName = item.GetParameterString("Filename");
                        TraceLog.LogVerbose($"Filename {fileName}");
                        string directory = item.GetParameterString("Directory");
                        TraceLog.LogVerbose($"Directory {directory}");
                        bool preview = item.GetParameterBoolean("Preview", false);
                        TraceLog.LogVerbose($"Preview {preview}");
                        bool print = item.GetParameterBoolean("Print", false);
                        TraceLog.LogVerbose($"Print {print}");
                        string printer = item.GetParameterString("Printer");
                        TraceLog.LogVerbose($"Printer {printer}");
                        string reportname = item.GetParameterString("Reportname");
                        TraceLog.LogVerbose($"Reportname {reportname}");

                        // BelegGenerieren reports its outcome through the returned object and may
                        // fill resultMessage, which then takes precedence over
                        // Context.ErrorMessage at the end of Execute.
                        var generator = new BeleggeneratorAPIFunction(SageMandant, item);
                        var generieren = generator.BelegGenerieren(ref resultMessage);
                        TraceLog.LogVerbose($"Beleg generieren erfolgreich {generieren.Success}, {generieren.Belege} Belege generiert");
                        // Printing runs only after a successful generation that produced at least
                        // one document, and only when preview or print is requested. Only the
                        // first document, BelIDs[0], is printed, using the type from BelTyp.
                        if (generieren.Success && generieren.Belege > 0 && (preview || print))
                        {
                            using (var helper = new BelegPrinthelper(Context, item.GetAuthToken()))
                            {
                                List<string> generatedFiles = null;
                                bool printed = helper.Print(generieren.BelIDs[0], generieren.BelTyp.Value, out generatedFiles, fileName, directory, reportname);
                                TraceLog.LogVerbose($"Belegdruck erfolgreich {printed} erzeugte Reportdateien {generatedFiles.MakeCSV()}");
                                if (printed  && generatedFiles != null && generatedFiles.Count > 0)
                                {
                                    if (preview)
                                    {
                                        result = generatedFiles[0];
                                    }

                                    if (print)
                                    {
                                        helper.PrintPDF(generatedFiles, printer);
                                    }
                                }
                            }
                        }
                    }
                    break;

                case "SageAPIFunction.Druck":
                    {
                        bool preview = item.GetParameterBoolean("Preview", false);
                        TraceLog.LogVerbose($"Preview {preview}");
                        bool print = item.GetParameterBoolean("Print", false);
                        TraceLog.LogVerbose($"Print {print}");
                        string printer = item.GetParameterString("Printer");
                        TraceLog.LogVerbose($"Printer {printer}");

                        // GenericPrintHelper reads the file name, directory, report name and rep_
                        // parameters from the item itself, so this branch reads only the output
                        // options.
                        using (var helper = new GenericPrintHelper(Context, item))
                        {
                            string generatedFile = null;
                            bool printed = helper.Print(out generatedFile);
                            if (printed)
                            {
                                if (preview)
                                {
                                    result = generatedFile;
                                }

                                if (print)
                                {
                                    helper.PrintPDF(generatedFile, printer);
                                }
                            }
                            TraceLog.LogVerbose($"Macro erfolgreich {printed} erzeugte Reportdatei {generatedFile}");
                        }
                    }
                    break;

                // A name that is in the allowed list but has no case here is also reported as not
                // handled.
                default:
                    return false;
            }
            // An error that a helper recorded in Context.ErrorMessage is surfaced only when no
            // branch has already filled resultMessage.
            if (!String.IsNullOrEmpty(Context.ErrorMessage) && String.IsNullOrEmpty(resultMessage))
            {
                resultMessage = Context.ErrorMessage;
            }

            return true;
        }

        /// <summary>
        /// Captures the name inside [$Field:Name], which must start with a letter followed by
        /// letters, digits or underscores; for example "[$Field:Preis1]" yields Preis1.
        /// </summary>
        private static Regex _fieldsMatcher = new Regex(@"\[\$Field:([a-zA-Z][a-zA-Z0-9_]*)\]");
        /// <summary>
        /// Returns the variable name configured in the parameter named by field, given either
        /// plainly or wrapped as [$Field:Name]. Throws when the parameter is empty or when no item
        /// variable has exactly that case-sensitive name.
        /// </summary>
        public static string GetFieldName(ServerPluginItem item, string field)
        {
            string feldName = item.GetParameterString(field);
            TraceLog.LogVerbose($"{field} {feldName}");
            if (String.IsNullOrEmpty(feldName))
                throw new ArgumentNullException($"Feld {field}");
            // If the text holds several field markers, only the first match is used.
            if( feldName.Contains(_fieldPrefix))
            {
                var matches = _fieldsMatcher.Matches(feldName);
                feldName = matches[0].Groups[1].Value;
            }
            if (String.IsNullOrEmpty(feldName))
                throw new ArgumentNullException($"Feld {field}");
            var variable = item.Variablen.FirstOrDefault(v => v.Name.Equals(feldName));
            if (variable == null)
                throw new ArgumentException($"Feld {field} not exists");
            return feldName;
        }
    }
}
