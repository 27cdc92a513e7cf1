/*
 * Base class that renders a report through a report viewer model against the server's data
 * endpoint, exports it as a PDF file, and can send PDFs to a printer. The constructor that takes
 * an auth token builds the endpoint URL, reads the user and password from the token, and fills
 * _namedParameters with default print settings. Subclasses then add report parameters and call
 * Print. Print depends on ViewModel_OnError to clear _printstate while PrintReport runs. A static
 * AssemblyResolve handler loads DevExpress assemblies from a subfolder of the OfficeLine
 * directory, and old folders in the temp export area are pruned.
 */
using Sagede.Core.Data;
using Sagede.OfficeLine.Data;
using Sagede.OfficeLine.Engine;
using Sagede.Shared.ApplicationServer;
using Sagede.Shared.RealTimeData;
using Sagede.Shared.RealTimeData.Common;
using Sagede.Shared.RealTimeData.Common.Enumerations;
using Sagede.Shared.ReportViewerControl;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using static Sagede.OfficeLine.Shared.ServerConfiguration.ServerConfigurationProxy;
using System.Security.Permissions;
using System.Reflection;

namespace LordeTix.cyvaro.SageAPI
{
    internal abstract class PrintHelper : ContextObject, IDisposable
    {
        private IEndpoint _endpoint;
        protected string _endpointComplete;
        protected ReportViewerViewModel _viewModel;
        protected SecureString _securePassword;
        private string _password;
        protected string _user = null;
        /// <summary>
        /// Set to true before each PrintReport call and cleared by ViewModel_OnError; together with
        /// _printException it carries the error outcome back to Print.
        /// </summary>
        protected bool _printstate = false;
        protected Exception _printException = null;
        /// <summary>
        /// Created only by GetDefaultNamedParameter in the token constructor; the context-only
        /// constructor leaves this list and the view model null.
        /// </summary>
        protected NamedParameters _namedParameters;

        static PrintHelper()
        {
            // Registered once per AppDomain by the static constructor, before any instance is
            // created.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(Shared_AssemblyResolve);
        }

        private static Assembly Shared_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // The catch below turns any failure into null rather than an exception, including a
            // name without ", " that makes Substring throw.
            try
            {
                System.Reflection.Assembly assembly = null;
                if (args == null) return null;
                var name = args.Name;
                if (string.IsNullOrEmpty(name)) return null;
                // Only DevExpress requests are handled here; any other name returns null so the
                // runtime can try other resolvers.
                if (!name.Contains("DevExpress")) return null;
                TraceLog.LogVerbose($"Assembly.Resolve({name})");
                var officeLinePath = SageHelper.OfficeLineDirectory;
                if (!string.IsNullOrEmpty(officeLinePath))
                {
                    if (!officeLinePath.EndsWith(@"\")) officeLinePath = officeLinePath + @"\";
                    // The simple name is the text before the first ", " in the full assembly name;
                    // for example "DevExpress.Pdf.Core, Culture=neutral" looks for
                    // DevExpress.Pdf.Core.dll in that subfolder.
                    string path = officeLinePath + "LordeTix\\" + name.Substring(0, name.IndexOf(", ")) + ".dll";
                    if (File.Exists(path))
                    {
                        TraceLog.LogVerbose($"Assembly.Load({path})");
                        assembly = System.Reflection.Assembly.LoadFrom(path);
                    }
                }
                if (assembly == null) TraceLog.LogVerbose($"Assembly not resolved");
                else TraceLog.LogVerbose($"Assembly resolved");
                return assembly;
            }
            catch (Exception) { return null; }
        }


        public PrintHelper(Context context): base(context)
        { }

        public PrintHelper(Context context, string authToken): base(context)
        {
            _endpoint = GetSDataHttpsEndpoint();
            // Joins the endpoint address, ol/ControlCenterData and the mandant's DatasetName with
            // slashes to form the URL that PrintReport connects to.
            _endpointComplete = string.Join("/", _endpoint.Address, "ol", "ControlCenterData", SageMandant.DatasetName);
            _viewModel = new ReportViewerViewModel();
            _securePassword = new SecureString();
            // Hooked up before any print, so errors the view model raises during PrintReport reach
            // _printstate and _printException.
            _viewModel.OnError += ViewModel_OnError;
            // An empty token gives null connect data, so this constructor needs a non-empty token.
            APIConnectData connectData = APIConnectData.GetConnectData(authToken);
            _user = connectData.User;
            _password = connectData.Password;
            GenerateSecurePasswordString();
            // Resets _namedParameters to the defaults; subclasses add report-specific entries
            // afterwards.
            GetDefaultNamedParameter();
        }

        /// <summary>
        /// Adds the caption, access caption, language and NoSelection = -1 to the list. Call it
        /// only after GetDefaultNamedParameter has created the list.
        /// </summary>
        protected void GetReportNamedParameter(string sprache, string reportBezeichnung, string variante)
        {
            _namedParameters.Add(new NamedParameter() { Name = "$AccessCaption", DataType = Enumerations.DataTypeSimple.String, Value = reportBezeichnung });
            _namedParameters.Add(new NamedParameter() { Name = "$Caption", DataType = Enumerations.DataTypeSimple.String, Value = reportBezeichnung });
            _namedParameters.Add(new NamedParameter() { Name = "$Language", DataType = Enumerations.DataTypeSimple.String, Value = sprache });
            _namedParameters.Add(new NamedParameter() { Name = "NoSelection", DataType = Enumerations.DataTypeSimple.Int, Value = "-1" });
        }
        protected void GetDefaultNamedParameter()
        {
            // Boolean flags use "-1" for true. The defaults suppress the default print, the
            // printer dialog, the no-data message and all other messages, and request one copy.
            _namedParameters = new NamedParameters
            {
                new NamedParameter { Name = "$SuppressDefaultPrint", DataType = DataTypeSimple.Boolean, Value = "-1"},
                new NamedParameter { Name = "$StandardPrinter", DataType = DataTypeSimple.String, Value = string.Empty},
                new NamedParameter { Name = "$PaperBin2Printer", DataType = DataTypeSimple.String, Value = string.Empty},
                new NamedParameter { Name = "$PaperBin3Printer", DataType = DataTypeSimple.String, Value = string.Empty},
                new NamedParameter { Name = "$PaperBin1", DataType = DataTypeSimple.Int, Value = string.Empty},
                new NamedParameter { Name = "$PaperBin2", DataType = DataTypeSimple.Int, Value = string.Empty},
                new NamedParameter { Name = "$PaperBin3", DataType = DataTypeSimple.Int, Value = string.Empty},
                new NamedParameter { Name = "$Copies", DataType = DataTypeSimple.Int, Value = "1"},
                new NamedParameter { Name = "Serverdruck", DataType = DataTypeSimple.String, Value = "-1"},
                new NamedParameter { Name = "SuppressNoDataMessage", DataType = DataTypeSimple.Boolean, Value = "-1"},
                new NamedParameter { Name = "SuppressAllMessages", DataType = DataTypeSimple.Boolean, Value = "-1"},
                new NamedParameter { Name = "$NoPrinterDialog", DataType = DataTypeSimple.Boolean, Value = "-1" }
            };
        }

        protected bool Print(out string generatedFile, string fullExportPath, string report)
        {
            TraceLog.LogVerbose($"Printing Report {report} Exportpath {fullExportPath}");
            // Clears $StandardPrinter before each run; any target printer is applied separately in
            // PrintPDF.
            _namedParameters.SetParameter("$StandardPrinter", string.Empty);
            TraceLog.LogVerbose($"Named Parameters {_namedParameters.Count}");
            foreach (var p in _namedParameters)
            {
                TraceLog.LogVerbose($"Name {p.Name} Value {p.Value}");
            }
            TraceLog.LogVerbose($"Named Parameters {_namedParameters.Count}");
            bool result = false;
            generatedFile = null;
            // The flags are reset before PrintReport, and the check below reads them right after
            // it returns, so it sees only errors the handler has recorded by then.
            _viewModel.WaitForPrintCommand = true;
            _printstate = true;
            _printException = null;
            _viewModel.PrintReport(_endpointComplete, _user, _securePassword, "Abf", report, _namedParameters, "de", false, null, string.Empty);
            TraceLog.LogVerbose($"_printstate {_printstate} _printException {_printException != null}");
            // wenn _printstate == false, Fehlerbehandlung + abbruch
            if (!_printstate)
            {
                TraceLog.LogError($"_printstate false Excption {_printException}");
                // With no recorded exception the call returns false; otherwise the exception is
                // logged and rethrown, and Execute does not catch it.
                if (_printException == null) return false;                
                TraceLog.LogException(_printException);
                throw _printException;
            }
            TraceLog.LogVerbose($"exporting {fullExportPath}");
            // Any old file at the path is deleted first, so the existence check after the export
            // shows whether this run wrote the file.
            if (File.Exists(fullExportPath))
                File.Delete(fullExportPath);
            result = true;
            _viewModel.ExportPdf(fullExportPath, false, true);
            TraceLog.LogVerbose($"export {fullExportPath} done");
            // result is always true at this point, so success depends on HasErrors and on the file
            // existing. Either failure sets Context.ErrorMessage, which Execute copies into
            // resultMessage when that is empty.
            if( result && !_viewModel.HasErrors)
            {
                if (System.IO.File.Exists(fullExportPath))
                {
                    TraceLog.LogVerbose($"{fullExportPath} erfolgreich exportiert!");
                    generatedFile = fullExportPath;
                }
                else
                {
                    string msg = $"{fullExportPath} wurde nicht erzeugt";
                    TraceLog.LogVerbose(msg);
                    Context.ErrorMessage = msg;
                    result = false;
                }
            }
            else
            {
                string msg = $"PDF-Export fehlgeschlagen für {fullExportPath}";
                TraceLog.LogVerbose(msg);
                Context.ErrorMessage = msg;
                result = false;
            }
            return result;
        }
        /// <summary>
        /// A relative file name goes under directory, or under a new temp subfolder when directory
        /// is blank, while a rooted name ignores directory. A missing .pdf extension is appended,
        /// checked case-insensitively; for example "Beleg1" with no directory becomes a random
        /// folder under GetTempPath() plus Beleg1.pdf. The parent folder is created if it does not
        /// exist.
        /// </summary>
        protected string GetExportPath(string filename = null, string directory = null)
        {
            filename = filename.CleanPath();
            directory = directory.CleanPath();
            string fullExportPath = null;
            if (!System.IO.Path.IsPathRooted(filename))
            {
                if (string.IsNullOrWhiteSpace(directory))
                    directory = CreateTempPath();
                fullExportPath = System.IO.Path.Combine(directory, filename);
            }
            else
                fullExportPath = filename;
            if (!System.IO.Path.GetExtension(fullExportPath).ToLower().Equals(".pdf"))
                fullExportPath += ".pdf";
            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(fullExportPath)))
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fullExportPath));
            return fullExportPath;
        }

        private static string GetUniformResourceLocator(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return fileName;
            if (!fileName.StartsWith(@"\\"))
                fileName = @"\\\" + fileName;
            return "file:" + fileName.Replace(@"\", @"/");
        }
        /// <summary>
        /// Copies _password character by character into a new SecureString, replacing the one
        /// created in the constructor.
        /// </summary>
        private void GenerateSecurePasswordString()
        {
            _securePassword = new System.Security.SecureString();
            _password.ToList().ForEach(c =>
            {
                _securePassword.AppendChar(c);
            });
        }
        /// <summary>
        /// Returns a full path to a generated subpath inside the temp folder
        /// </summary>
        protected string CreateTempPath()
        {
            // Expired exports are deleted first, then each call gets its own subfolder with a
            // random name.
            CleanTempPath();
            string path = System.IO.Path.Combine(GetTempPath(), System.IO.Path.GetRandomFileName());
            if (!System.IO.Directory.Exists(path))
                System.IO.Directory.CreateDirectory(path);
            return path;
        }
        protected string GetTempPath()
        {
            return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "LordeTix.TempBelegExport", "Exports");
        }
        /// <summary>
        /// Cleans the export directory
        /// </summary>
        private void CleanTempPath()
        {
            if (!System.IO.Directory.Exists(GetTempPath()))
                return;
            foreach(var dir in System.IO.Directory.EnumerateDirectories(GetTempPath()))
            {
                // A folder is deleted with its contents once its creation time is more than 30
                // days ago; for example, one created 31 days ago is removed and one created 29
                // days ago is kept.
                var dirInfo = System.IO.Directory.GetCreationTime(dir);
                dirInfo = dirInfo.AddDays(30);
                if( dirInfo < DateTime.Now)
                {
                    System.IO.Directory.Delete(dir, true);
                }
            }
        }
        /// <summary>
        /// Runs when the view model raises OnError and records the failure for Print to inspect
        /// after PrintReport returns.
        /// </summary>
        private void ViewModel_OnError(object sender, Sagede.Shared.RealTimeData.Common.EventArgs<Exception> e)
        {
            TraceLog.LogError($"Fehler in Print Viewodel");
            TraceLog.LogException(e.Value);
            _printstate = false;
            _printException = e.Value;
        }
        public void PrintPDF(List<string> fileNames, string printer = null)
        {
            TraceLog.LogVerbose($"Print fileNames {fileNames.MakeCSV()} printer {printer}");
            // A null or empty list prints nothing; otherwise each file is printed in order to the
            // same printer.
            if (fileNames == null || fileNames.Count == 0)
                return;
            foreach(var fileName in fileNames)
            {
                PrintPDF(fileName, printer);
            }
        }
        public void PrintPDF(string fileName, string printer = null)
        {
            TraceLog.LogVerbose($"Print fileName {fileName} printer {printer}");
            // Pages are printed in portrait and shrunk only when they are larger than the paper.
            // Without a printer name, the printer already set in the settings is kept.
            using(var processor = new DevExpress.Pdf.PdfDocumentProcessor())
            {
                fileName = fileName.CleanPath();
                processor.LoadDocument(fileName);
                var settings = new DevExpress.Pdf.PdfPrinterSettings();
                settings.PageOrientation = DevExpress.Pdf.PdfPrintPageOrientation.Portrait;
                settings.ScaleMode = DevExpress.Pdf.PdfPrintScaleMode.ShrinkOnly;
                var printerSettings = settings.Settings;
                if (!string.IsNullOrEmpty(printer))
                {
                    printerSettings.PrinterName = printer;
                }
                processor.Print(settings);
            }
        }

        #region IDisposable
        bool _disposed = false;
        public void Dispose()
        {
            // Only the view model is released, and calls after the first do nothing.
            if (!_disposed)
            {
                if (_viewModel != null)
                {
                    _viewModel.Dispose();
                    _viewModel = null;
                }
                _disposed = true;
            }
        }
        #endregion
    }
}
