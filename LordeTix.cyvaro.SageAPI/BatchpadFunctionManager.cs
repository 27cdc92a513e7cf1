/*
 * Routes a batch job request to this plugin's document generator. It returns false when the
 * service is not one this plugin handles, so the caller can look elsewhere. For the generator
 * service it reads the print-related arguments and runs BeleggeneratorBatchpadFunction, which
 * reads its own arguments from the same item. It then writes the count, IDs and numbers of the
 * generated documents back as result variables. It can also preview or print the first generated
 * document. The return value only says whether the service was handled; resultValid carries
 * whether generation succeeded, and resultMessage may receive the generator's error text.
 */
using Sagede.OfficeLine.Data.Devices.Main.Entity;
using Sagede.OfficeLine.Engine;
using Sagede.OfficeLine.Wawi.Basic;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LordeTix.cyvaro.SageAPI
{
    /// <summary>
    /// Dispatches batch job services of this plugin. Only "LordeTix.Beleggenerator" is handled.
    /// </summary>
    internal class BatchpadFunctionManager : ContextObject
    {
        public BatchpadFunctionManager(Context context) : base(context)
        {
        }

        public bool Execute(BatchpadPluginItem item, out bool resultValid, ref string resultMessage)
        {
            // The out flag is set before any check, so every early return reports failure.
            resultValid = false;
            if (!MyConstants.Batchpad_Functions_Execute.Contains(item.Service))
            {
                return false;
            }
            TraceLog.LogVerbose("Execute Service " + item.Service);

            if (item.Service == "LordeTix.Beleggenerator")
            {
                // Filename, Directory, Reportname, Printer and the two flags are only used for
                // printing; generation ignores them here.
                var filename = item.GetArgsString("Filename");
                TraceLog.LogVerbose("Filename " + filename);
                var directory = item.GetArgsString("Directory");
                TraceLog.LogVerbose("Directory " + directory);
                var preview = item.GetArgsBoolean("Preview", false);
                TraceLog.LogVerbose($"Preview {preview}");
                var print = item.GetArgsBoolean("Print", false);
                TraceLog.LogVerbose($"Print {print}");
                var printer = item.GetArgsString("Printer");
                TraceLog.LogVerbose("Printer " + printer);

                var reportname = item.GetArgsString("Reportname");
                TraceLog.LogVerbose("Reportname " + reportname);

                // The whole item is handed over, so the generator reads ConfigFile,
                // UseSageConnenction and the job's data tables itself.
                var beleggenerator = new BeleggeneratorBatchpadFunction(SageMandant, item);
                var result = beleggenerator.BelegGenerieren(ref resultMessage);
                TraceLog.LogVerbose($"Beleg generieren erfolgreich {result.Success}, {result.Belege} Belege generiert");
                // resultValid reflects generation only; a failed print afterwards does not change
                // it, and the method still returns true.
                resultValid = result.Success;
                if (result.Success)
                {
                    if (result.Belege > 0)
                    {
                        // Result variables are only set when at least one document was created;
                        // list values are joined with commas, e.g. IDs 12 and 15 become "12,15".
                        item.SetResultVariableValue("GenerierteBelege", result.Belege);
                        if (result.BelIDs != null && result.BelIDs.Count > 0)
                        {
                            item.SetResultVariableValue("GenerierteBelID", string.Join(",", result.BelIDs));
                        }
                        if (result.Belegnummern != null && result.Belegnummern.Count > 0)
                        {
                            item.SetResultVariableValue("GenerierteBelegnummer", string.Join(",", result.Belegnummern));
                        }

                        if (print || preview)
                        {
                            // Only the first generated document is printed, using the document
                            // type the generator reported; the helper is disposed after printing
                            // or preview.
                            using (var printHelper = new BelegPrinthelper(Context, item.GetAuthToken()))
                            {
                                List<string>? printResult = null;
                                var printSuccess = printHelper.Print(result.BelIDs[0], result.BelTyp.Value, out printResult, filename, directory, reportname);
                                TraceLog.LogVerbose($"Belegdruck erfolgreich {printSuccess} erzeugte Reportdateien {printResult.MakeCSV(Environment.NewLine, null, null, false)}");
                                if (printSuccess && printResult != null)
                                {
                                    // The preview hands back the path of the first report file;
                                    // printing sends all produced files to the given printer.
                                    if (preview && printResult.Count > 0)
                                    {
                                        item.SetResultVariableValue("GeneriertesPDF", printResult[0]);
                                    }
                                    if (print)
                                    {
                                        printHelper.PrintPDF(printResult, printer);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                return false;
            }
            return true;
        }
    }
}
