using DevExpress.Pdf;
using Sagede.OfficeLine.Engine;
using Sagede.OfficeLine.Shared.ServerConfiguration;
using Sagede.Shared.ApplicationServer;
using Sagede.Shared.RealTimeData.Common;
using Sagede.Shared.ReportViewerControl;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;

namespace LordeTix.cyvaro.SageAPI
{
    internal abstract class PrintHelper : ContextObject, IDisposable
    {
        #region Member

        private IEndpoint _endpoint;
        protected String _endpointComplete;
        protected ReportViewerViewModel _viewModel;
        protected SecureString _securePassword;

        private String _password;
        protected String _user;
        protected bool _printstate;

        protected Exception _printException = null;

        protected NamedParameters _namedParameters;

        #endregion Member

        #region Construction

        #region AssemblyResolve OfficeLine .....\LogiSoft\ *.dll

        static PrintHelper()
        {
            AppDomain.CurrentDomain.AssemblyResolve +=
          new ResolveEventHandler(Shared_AssemblyResolve);
        }

        private static Assembly Shared_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                Assembly result = null;

                if (args == null)
                {
                    return null;
                }
                var assemblyNamespace = args.Name;
                if (string.IsNullOrEmpty(assemblyNamespace))
                {
                    return null;
                }
                if (!assemblyNamespace.Contains("DevExpress"))
                {
                    // nur DevExpress von hier aufnehmen!
                    return null;
                }
                TraceLog.LogVerbose("Assembly.Resolve(" + assemblyNamespace + ")");

                var officelineDirectory = SageHelper.OfficeLineDirectory;
                if (!string.IsNullOrEmpty(officelineDirectory))
                {
                    if (!officelineDirectory.EndsWith("\\"))
                    {
                        officelineDirectory += "\\";
                    }
                    var filename = officelineDirectory;
                    filename += @"LordeTix\" + assemblyNamespace.Substring(0, assemblyNamespace.IndexOf(", ")) + ".dll";

                    if (File.Exists(filename))
                    {
                        TraceLog.LogVerbose("Assembly.Load(" + filename + ")");

                        result = Assembly.LoadFrom(filename);
                    }
                }
                if (result == null)
                {
                    TraceLog.LogVerbose("Assembly not resolved");
                }
                else
                {
                    TraceLog.LogVerbose("Assembly resolved");
                }

                return result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion AssemblyResolve OfficeLine .....\LogiSoft\ *.dll

        public PrintHelper(Context context) : base(context)
        {
        }

        public PrintHelper(Context context, String authToken) : base(context)
        {
            _endpoint = ServerConfigurationProxy.GetSDataHttpsEndpoint(false, 0, 0);
            this._endpointComplete = string.Join("/", _endpoint.Address, "ol", "ControlCenterData", SageMandant.DatasetName);
            _viewModel = new ReportViewerViewModel();
            _securePassword = new SecureString();

            _viewModel.OnError += ViewModel_OnError;

            APIConnectData data = APIConnectData.GetConnectData(authToken);
            _user = data.User;
            _password = data.Password;
            GenerateSecurePasswordString();

            GetDefaultNamedParameter();
        }

        protected void GetReportNamedParameter(String sprache, String reportBezeichnung, String variante)
        {
            _namedParameters.Add(new NamedParameter
            {
                Name = "$AccessCaption",
                DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.String,
                Value = reportBezeichnung
            });
            _namedParameters.Add(new NamedParameter
            {
                Name = "$Caption",
                DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.String,
                Value = reportBezeichnung
            });
            _namedParameters.Add(new NamedParameter
            {
                Name = "$Language",
                DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.String,
                Value = sprache
            });
            _namedParameters.Add(new NamedParameter
            {
                Name = "NoSelection",
                DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer,
                Value = "-1"
            });
        }

        protected void GetDefaultNamedParameter()
        {
            _namedParameters = new NamedParameters();
            _namedParameters.Add(new NamedParameter
            {
                Name = "$SuppressDefaultPrint",
                DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Boolean,
                Value = "-1"
            });
            _namedParameters.Add(new NamedParameter
            {
                Name = "$StandardPrinter",
                DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.String,
                Value = "•☺•"
            });
            _namedParameters.Add(new NamedParameter
            {
                Name = "$PaperBin2Printer",
                DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.String,
                Value = String.Empty
            });
            _namedParameters.Add(new NamedParameter
            {
                Name = "$PaperBin3Printer",
                DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.String,
                Value = String.Empty
            });
            _namedParameters.Add(new NamedParameter
            {
                Name = "$PaperBin1",
                DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer,
                Value = String.Empty
            });
            _namedParameters.Add(new NamedParameter
            {
                Name = "$PaperBin2",
                DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer,
                Value = String.Empty
            });
            _namedParameters.Add(new NamedParameter
            {
                Name = "$PaperBin3",
                DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer,
                Value = String.Empty
            });
            _namedParameters.Add(new NamedParameter
            {
                Name = "$Copies",
                DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer,
                Value = "1"
            });
        }

        #endregion Construction

        protected bool Print(out String generatedFile, String fullExportPath, String report)
        {
            TraceLog.LogVerbose("Printing Report " + report + " Exportpath " + fullExportPath);
            TraceLog.LogVerbose($"Named Parameters {_namedParameters.Count}");
            foreach (var np in _namedParameters)
            {
                TraceLog.LogVerbose("Name " + np.Name + " Value " + np.Value);
            }
            TraceLog.LogVerbose($"Named Parameters {_namedParameters.Count}");

            generatedFile = null;
            _viewModel.WaitForPrintCommand = true;
            _printstate = true;
            _printException = null;
            _viewModel.PrintReport(_endpointComplete,
                              _user,
                              _securePassword,
                              "Abf",
                              report,
                              _namedParameters,
                              "de",
                              false,
                              null,
                              string.Empty);

            TraceLog.LogVerbose($"_printstate {_printstate}");
            if (!_printstate)
            {
                if (_printException == null)
                {
                    return false;
                }
                throw _printException;
            }

            var exportOk = _viewModel.Export(fullExportPath);

            if (exportOk && !_viewModel.HasErrors)
            {
                TraceLog.LogVerbose(fullExportPath + " erfolgreich exportiert!");
                generatedFile = fullExportPath;
                return exportOk;
            }
            else
            {
                TraceLog.LogVerbose("PDF-Export fehlgeschlagen");
            }
            return exportOk;
        }

        protected String GetExportPath(String filename = null, String directory = null)
        {
            filename = StaticConvert.CleanPath(filename);
            directory = StaticConvert.CleanPath(directory);
            String fullExportPath = null;

            if (!Path.IsPathRooted(filename))
            {
                if (string.IsNullOrWhiteSpace(directory))
                {
                    directory = CreateTempPath();
                }
                fullExportPath = Path.Combine(directory, filename);
            }
            else
            {
                fullExportPath = filename;
            }
            if (!Path.GetExtension(fullExportPath).ToLower().Equals(".pdf"))
            {
                fullExportPath += ".pdf";
            }
            if (!Directory.Exists(Path.GetDirectoryName(fullExportPath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(fullExportPath));
            }

            return fullExportPath;
        }

        private void GenerateSecurePasswordString()
        {
            _securePassword = new SecureString();

            _password.ToList().ForEach(c => _securePassword.AppendChar(c));
        }

        #region TempPfad

        protected String CreateTempPath()
        {
            string outputFolder = System.IO.Path.Combine(Path.GetTempPath(), "LordeTix.TempBelegExport", "Exports", Path.GetRandomFileName());

            if (!Directory.Exists(outputFolder))
            {
                Directory.CreateDirectory(outputFolder);
            }

            return outputFolder;
        }

        #endregion TempPfad

        #region Events

        private void ViewModel_OnError(object sender, Sagede.Shared.RealTimeData.Common.EventArgs<Exception> e)
        {
            TraceLog.LogException(e.Value);
            _printstate = false;
            _printException = e.Value;
        }

        #endregion Events

        public void PrintPDF(String fileName, String printer = null)
        {
            TraceLog.LogVerbose("Print fileName " + fileName + " printer " + printer);
            using (PdfDocumentProcessor processor = new PdfDocumentProcessor())
            {
                fileName = StaticConvert.CleanPath(fileName);
                processor.LoadDocument(fileName);
                PdfPrinterSettings ppSettings = new PdfPrinterSettings();
                ppSettings.PageOrientation = PdfPrintPageOrientation.Auto;
                ppSettings.ScaleMode = PdfPrintScaleMode.Fit;

                var printerSettings = ppSettings.Settings;
                if (!string.IsNullOrEmpty(printer))
                {
                    printerSettings.PrinterName = printer;
                }
                processor.Print(ppSettings);
            }
        }

        #region Dispose

        private bool _disposed;

        public void Dispose()
        {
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

        #endregion Dispose
    }
}
