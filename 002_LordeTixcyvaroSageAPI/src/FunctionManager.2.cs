using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LordeTix.cyvaro.SageAPI
{
    internal class FunctionManager : ContextObject
    {
        private const string _fieldPrefix = "[$Field:";
        
        private static Regex _fieldsMatcher = new Regex(@"\[\$Field:([a-zA-Z][a-zA-Z0-9_]*)\]");

        public FunctionManager(Context context) : base(context)
        {
        }


        public bool Execute(ServerPluginItem item, ref string result, ref string resultMessage)
        {
            if (!MyConstants.SageAPI_Functions_Execute.Contains(item.FunctionName))
            {
                // this is not my job ...
                return false;
            }
            TraceLog.LogVerbose($"Execute Function {item.FunctionName}");
            switch (item.FunctionName)
            {
                case "SageAPI.Update":
                    {
                        string table = item.GetParameter("Table");
                        TraceLog.LogVerbose($"Tabelle {table}");

                        List<string> keyFields = item.GetParameterList("KeyFields");
                        TraceLog.LogVerbose($"KeyFields {item.GetParameter("KeyFields")}");

                        List<string> fields = item.GetParameterList("UpdateFields");
                        TraceLog.LogVerbose($"Fields {item.GetParameter("UpdateFields")}");

                        List<string> ignoreFields = item.GetParameterList("IgnoreFields");
                        TraceLog.LogVerbose($"ignoreFields {item.GetParameter("IgnoreFields")}");

                        new DBHelper(Context).Update(table, keyFields, fields, ignoreFields, item.GetFelderFromJSON(true));

                        TraceLog.LogVerbose($"Macro erfolgreich Update Tabelle {table}");
                        break;
                    }
                case "SageAPI.Insert":
                    {
                        String table = item.GetParameter("Table");
                        TraceLog.LogVerbose($"Tabelle {table}");

                        String autoNoField = item.GetParameter("AutoIDField");
                        TraceLog.LogVerbose($"AutoIDField {autoNoField}");

                        String tanField = item.GetParameter("TanField");
                        TraceLog.LogVerbose($"TanField {tanField}");

                        List<String> fields = item.GetParameterList("InsertFields");
                        TraceLog.LogVerbose($"Fields {item.GetParameter("InsertFields")}");

                        List<String> ignoreFields = item.GetParameterList("IgnoreFields");
                        TraceLog.LogVerbose($"ignoreFields {item.GetParameter("IgnoreFields")}");

                        new DBHelper(Context).Insert(table, ref autoNoField, ref tanField, fields, ignoreFields, item.GetFelderFromJSON(true),
                            out int? newAutoNo, out int? newTAN);
                        if (newAutoNo.HasValue)
                        {
                            item.SetVariableValueJSON(autoNoField, newAutoNo);
                        }
                        if (newTAN.HasValue)
                        {
                            item.SetVariableValueJSON(tanField, newTAN);
                        }

                        TraceLog.LogVerbose($"Macro erfolgreich Insert Tabelle {table} AutoID {newAutoNo} Tan {newTAN}");

                        break;
                    }
                case "SageAPIFunction.Preisermittlung":
                    {
                        String artikelnummer = item.GetVariableFromJSON<String>("Artikelnummer");
                        TraceLog.LogVerbose($"Artikelnummer {artikelnummer}");

                        int auspraegungid = item.GetVariableFromJSON<int>("AuspraegungID");
                        TraceLog.LogVerbose($"AuspraegungID {auspraegungid}");

                        String kto = item.GetVariableFromJSON<String>("Kto");
                        TraceLog.LogVerbose($"Kto {kto}");

                        DateTime? belegdatum = item.GetVariableFromJSON<DateTime?>("Belegdatum");
                        TraceLog.LogVerbose($"belegdatum {belegdatum}");

                        decimal menge = item.GetVariableDecimal("Menge");
                        TraceLog.LogVerbose($"Menge {menge}");

                        bool vk = item.GetParameterBoolean("VK", true);
                        TraceLog.LogVerbose($"VK {vk}");

                        String efield = GetFieldName(item, "Einzelpreis");
                        String gefield = GetFieldName(item, "Gesamtpreis");
                        String rfield = GetFieldName(item, "Rabatt");

                        decimal einzelpreis = 0;
                        decimal rabatt = 0;
                        new BelegHelper(Context).GetVKEinzelpreis(vk, artikelnummer, auspraegungid, kto, belegdatum, menge, ref einzelpreis, ref rabatt);

                        // Setzen der Felder in der definierten Reihenfolge
                        item.SetVariableValueJSON(efield, einzelpreis);
                        item.SetVariableValueJSON(gefield, einzelpreis * menge);
                        item.SetVariableValueJSON(rfield, rabatt);

                        TraceLog.LogVerbose($"Macro erfolgreich Einzelpreis {einzelpreis} Rabatt {rabatt}");
                        break;
                    }
                case "SageAPIFunction.Druck":
                    {
                        bool preview = item.GetParameterBoolean("Preview", false);
                        TraceLog.LogVerbose($"Preview {preview}");

                        bool print = item.GetParameterBoolean("Print", false);
                        TraceLog.LogVerbose($"Print {print}");

                        String printer = item.GetParameterString("Printer");
                        TraceLog.LogVerbose($"Printer {printer}");

                        String generatedFile = null;
                        GenericPrintHelper printHelper = new GenericPrintHelper(Context, item);
                        bool printGenerated = printHelper.Print(out generatedFile);
                        if (printGenerated)
                        {
                            if (preview)
                            {
                                result = generatedFile;
                            }
                            if (print)
                            {
                                printHelper.PrintPDF(generatedFile, printer);
                            }
                        }
                        TraceLog.LogVerbose($"Macro erfolgreich {printGenerated} erzeugte Reportdatei {generatedFile}");
                        break;
                    }
                case "SageAPIFunction.Belegdruck":
                    {
                        int belID = item.GetParameterInteger("BelID");
                        TraceLog.LogVerbose($"BelID {belID}");

                        bool vk = item.GetParameterBoolean("VK", false);
                        TraceLog.LogVerbose($"VK {vk}");

                        String filename = item.GetParameterString("Filename");
                        TraceLog.LogVerbose($"Filename {filename}");

                        String directory = item.GetParameterString("Directory");
                        TraceLog.LogVerbose($"Directory {directory}");

                        bool preview = item.GetParameterBoolean("Preview", false);
                        TraceLog.LogVerbose($"Preview {preview}");

                        bool print = item.GetParameterBoolean("Print", false);
                        TraceLog.LogVerbose($"Print {print}");

                        String printer = item.GetParameterString("Printer");
                        TraceLog.LogVerbose($"Printer {printer}");

                        String reportname = item.GetParameterString("Reportname");
                        TraceLog.LogVerbose($"Reportname {reportname}");

                        string generatedFile = null;
                        BelegPrinthelper printHelper = new BelegPrinthelper(Context, item.GetAuthToken());
                        bool printGenerated = printHelper.Print(
                            belID,
                            vk ? 4000 : 4100,
                            out generatedFile,
                            filename, 
                            directory, 
                            reportname);
                        if (printGenerated)
                        {
                            if (preview)
                            {
                                result = generatedFile;
                            }
                            if (print)
                            {
                                printHelper.PrintPDF(generatedFile, null);
                            }
                        }
                        TraceLog.LogVerbose($"Macro Function erfolgreich {printGenerated} erzeugte Reportdatei {generatedFile}");
                        break;
                    }
                case "SageAPIFunction.Beleggenerierung":
                    {
                        String filename = item.GetParameterString("Filename");
                        TraceLog.LogVerbose($"Filename {filename}");

                        String directory = item.GetParameterString("Directory");
                        TraceLog.LogVerbose($"Directory {directory}");

                        bool preview = item.GetParameterBoolean("Preview", false);
                        TraceLog.LogVerbose($"Preview {preview}");

                        bool print = item.GetParameterBoolean("Print", false);
                        TraceLog.LogVerbose($"Print {print}");

                        String printer = item.GetParameterString("Printer");
                        TraceLog.LogVerbose($"Printer {printer}");

                        String reportname = item.GetParameterString("Reportname");
                        TraceLog.LogVerbose($"Reportname {reportname}");

                        var beleg = new BeleggeneratorAPIFunction(SageMandant, item);
                        var genResult = beleg.BelegGenerieren(ref resultMessage);
                        TraceLog.LogVerbose($"Beleg generieren erfolgreich {genResult.Item1}, {genResult.Item2} Belege generiert");

                        if (genResult.Item1 && genResult.Item2 > 0 && (print || preview))
                        {
                            String generatedFile = null;
                            BelegPrinthelper printHelper = new BelegPrinthelper(Context, item.GetAuthToken());
                            bool printGenerated = printHelper.Print(
                                genResult.Item3[0],
                                genResult.Item5.Value,
                                out generatedFile,
                                filename, 
                                directory, 
                                reportname);
                            TraceLog.LogVerbose($"Belegdruck erfolgreich {printGenerated} erzeugte Reportdatei {generatedFile}");

                            if (printGenerated)
                            {
                                if (preview)
                                {
                                    result = generatedFile;
                                }
                                if (print)
                                {
                                    printHelper.PrintPDF(generatedFile, null);
                                }
                            }
                        }
                        break;
                    }
                default:
                    return false;
            }

            if (!string.IsNullOrEmpty(Context.ErrorMessage) && string.IsNullOrEmpty(resultMessage))
            {
                resultMessage = Context.ErrorMessage;
            }

            return true;
        }

        public static String GetFieldName(ServerPluginItem item, String field)
        {
            var feldName = item.GetParameterString(field);
            TraceLog.LogVerbose($"{field} {feldName}");
            if (string.IsNullOrEmpty(feldName))
            {
                throw new ArgumentNullException($"Feld {field}");
            }

            if (feldName.Contains(_fieldPrefix))
            {
                var matches = _fieldsMatcher.Matches(feldName);
                feldName = matches[0].Groups[1].Value;
            }
            if (string.IsNullOrEmpty(feldName))
            {
                throw new ArgumentNullException($"Feld {field}");
            }

            var derVar = item.Variablen.FirstOrDefault(v => v.Name.Equals(feldName));
            if (derVar == null)
            {
                throw new ArgumentException($"Feld {field} not exists");
            }

            return feldName;
        }
    }
}
