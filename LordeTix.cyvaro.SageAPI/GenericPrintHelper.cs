/*
 * Prints a report whose settings come entirely from a server plugin item's parameters. Print reads
 * Filename, Directory and Reportname and builds the export path. It then adds the base class's
 * caption and language parameters and turns every parameter whose key starts with rep_ into a
 * typed named report parameter. Finally it calls the base Print, which exports the report as a
 * PDF.
 */
using Sagede.Core.Data;
using Sagede.Shared.RealTimeData;
using Sagede.Shared.RealTimeData.Common;
using Sagede.Shared.RealTimeData.Common.Enumerations;
using System;
using System.Linq;

namespace LordeTix.cyvaro.SageAPI
{
    internal class GenericPrintHelper : PrintHelper
    {
        private ServerPluginItem _item;

        public GenericPrintHelper(Context context, ServerPluginItem item) : base(context, item.GetAuthToken())
        {
            _item = item;
        }

        public ServerPluginItem Item
        {
            get { return _item; }
        }

        public bool Print(out string generatedFile)
        {
            generatedFile = null;
            string fileName = Item.GetParameterString("Filename");
            TraceLog.LogVerbose($"Filename {fileName}");
            // Filename and Reportname are required and throw ArgumentNullException when blank.
            // Directory may be empty, in which case GetExportPath uses a fresh temp subfolder.
            if (string.IsNullOrWhiteSpace(fileName))
                throw new System.ArgumentNullException("Filename");
            string directory = Item.GetParameterString("Directory");
            TraceLog.LogVerbose($"Directory {directory}");
            string reportname = Item.GetParameterString("Reportname");
            TraceLog.LogVerbose($"Reportname {reportname}");
            if (string.IsNullOrWhiteSpace(reportname))
                throw new System.ArgumentNullException("Reportname");

            string fullExportPath = GetExportPath(fileName, directory);
            string fileNameOnly = System.IO.Path.GetFileName(fullExportPath);

            // The report language is fixed to "de" here.
            string sprache = "de";

            // The file name without its directory becomes the caption; for example
            // C:\Out\Rechnung.pdf gives Rechnung.pdf. These entries are added after the defaults
            // created by the constructor.
            GetReportNamedParameter(sprache, fileNameOnly, reportname);
            GetReportNamedParameter();
            return Print(out generatedFile, fullExportPath, reportname);
        }

        private void GetReportNamedParameter()
        {
            var parameters = Item.GetParameters();
            // The rep_ prefix is matched case-insensitively and removed. A following type prefix
            // (date_, int_, decimal_, string_ or bool_) sets the data type, converts the value and
            // is removed too; for example REP_int_Jahr with value "7" becomes parameter Jahr of
            // type Int.
            foreach (var key in parameters.Keys.Where(k => k.ToLower().StartsWith("rep_")))
            {
                string parameterName = key.Substring(4);
                Enumerations.DataTypeSimple dataType = Enumerations.DataTypeSimple.String;
                string value = parameters[key];
                if( parameterName.ToLower().StartsWith("date_"))
                {
                    dataType = Enumerations.DataTypeSimple.Datetime;
                    value = StaticConvert.AsDatumString(StaticConvert.AsDateTime(value));
                    parameterName = parameterName.Substring(5);
                }
                else if (parameterName.ToLower().StartsWith("int_"))
                {
                    dataType = Enumerations.DataTypeSimple.Int;
                    value = StaticConvert.AsInteger(value).ToString();
                    parameterName = parameterName.Substring(4);
                }
                else if (parameterName.ToLower().StartsWith("decimal_"))
                {
                    dataType = Enumerations.DataTypeSimple.Float;
                    value = StaticConvert.AsDecimal(value).ToString();
                    parameterName = parameterName.Substring(8);
                }
                else if (parameterName.ToLower().StartsWith("string_"))
                {
                    dataType = Enumerations.DataTypeSimple.String;
                    parameterName = parameterName.Substring(7);
                }
                else if (parameterName.ToLower().StartsWith("bool_"))
                {
                    dataType = Enumerations.DataTypeSimple.Boolean;
                    // Booleans are passed as "-1" for true and "0" for false, the same encoding
                    // the defaults in PrintHelper use.
                    value = StaticConvert.AsBoolean(value) ? "-1" : "0";
                    parameterName = parameterName.Substring(5);
                }
                else
                { 
                    dataType = Enumerations.DataTypeSimple.String;
                }
                // Entries are appended after the defaults and caption entries, and no existing
                // entry with the same name is replaced.
                _namedParameters.Add(new NamedParameter() { Name = parameterName, DataType = dataType, Value = value });
            }
        }
    }
}
