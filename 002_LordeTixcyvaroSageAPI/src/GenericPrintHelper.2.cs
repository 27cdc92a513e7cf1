using Sagede.Shared.RealTimeData.Common.Enumerations;
using System;
using System.Collections.Generic;
using System.IO;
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

        public ServerPluginItem Item { get => _item;  }

        public bool Print(out String generatedFile)
        {
            generatedFile = null;

            String filename = Item.GetParameterString("Filename");
            TraceLog.LogVerbose("Filename " + filename);
            if (string.IsNullOrWhiteSpace(filename))
            {
                throw new ArgumentNullException("Filename");
            }

            String directory = Item.GetParameterString("Directory");
            TraceLog.LogVerbose("Directory " + directory);

            String reportname = Item.GetParameterString("Reportname");
            TraceLog.LogVerbose("Reportname " + reportname);
            if (string.IsNullOrWhiteSpace(reportname))
            {
                throw new ArgumentNullException("Reportname");
            }

            var fullExportPath = GetExportPath(filename, directory);
            var reportBez = Path.GetFileName(fullExportPath);
            GetReportNamedParameter("de", reportBez, reportname);
            GetReportNamedParameter();
            return Print(out generatedFile, fullExportPath, reportname);
        }

        private void GetReportNamedParameter()
        {
            Dictionary<String, String> items = Item.GetParameters();

            foreach (var key in items.Keys.Where(k => k.ToLower().StartsWith("rep_")))
            {
                var name = key.Substring(4);

                DataTypeSimple t = DataTypeSimple.String;
                var v = items[key];

                if (name.ToLower().StartsWith("date_"))
                {
                    t = DataTypeSimple.DateTime;
                    v = StaticConvert.AsDatumString(StaticConvert.AsDateTime(v));
                    name = name.Substring(5);
                }
                else if (name.ToLower().StartsWith("int_"))
                {
                    t = DataTypeSimple.Integer;
                    v = StaticConvert.AsInteger(v).ToString();
                    name = name.Substring(4);
                }
                else if (name.ToLower().StartsWith("decimal_"))
                {
                    t = DataTypeSimple.Decimal;
                    v = StaticConvert.AsDecimal(v).ToString();
                    name = name.Substring(8);
                }
                else if (name.ToLower().StartsWith("string_"))
                {
                    t = DataTypeSimple.String;
                    name = name.Substring(7);
                }
                else if (name.ToLower().StartsWith("bool_"))
                {
                    t = DataTypeSimple.Boolean;
                    v = StaticConvert.AsBoolean(v, false) ? "-1" : "0";
                    name = name.Substring(5);
                }
                else
                {
                    t = DataTypeSimple.String;
                }
                _namedParameters.Add(new Sagede.Shared.RealTimeData.Common.NamedParameter
                {
                    Name = name,
                    DataType = t,
                    Value = v
                });
            }
        }
    }
}
