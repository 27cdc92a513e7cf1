/*
 * Base for macro steps that gathers their inputs from three places and gives subclasses one lookup
 * for them. Init wraps the macro's new record in a ServerPluginItem and keeps the raw parameters.
 * GetParameter then searches the parsed _Parameter1 string, the named macro parameters and finally
 * the record itself, in that order.
 */
using System;
using System.Linq;
using Sagede.Core.Data;
using Sagede.OfficeLine.Shared.RealTimeData.MacroProcess;
using Sagede.Shared.RealTimeData.Common;


namespace LordeTix.cyvaro.SageAPI
{
	public abstract class SageAPIMacroBase : MacroProcessBase
	{
        protected ServerPluginItem _item;
        protected string _parameter1;
        protected System.Collections.Generic.Dictionary<string, string> _parameters1;
        protected NamedParameters _namedParameters;

        protected override string Name
		{
			get
			{
				// GetType returns the runtime type, so a MacroSageAPI instance reports
				// "MacroSageAPI" despite the base call.
				return base.GetType().Name;
			}
		}

        protected void Init(NamedParameters parameters)
        {
            _item = new ServerPluginItem(base.NewRecord);
            // When _Parameter1 is missing the string stays null, and GetParameter skips straight
            // to the named parameters.
            _parameter1 = parameters.TryGetItem("_Parameter1")?.Value;
            _namedParameters = parameters;

            TraceLog.LogVerbose($"PlugInName {_item.PlugInName} FunctionName {_item.FunctionName} Parameter {_item.Parameter} Variablen {_item.GetVariablen()?.Count} Parameter1 {_parameter1}");
        }

        protected string GetFunctionName()
        {
            // A FunctionName setting from the parameters wins over the one stored on the record.
            var functionName = GetParameter("FunctionName");
            if (string.IsNullOrEmpty(functionName))
            {
                functionName = _item.FunctionName;
            }
            TraceLog.LogVerbose("FunctionName " + functionName);
            return functionName;
        }

        protected string GetParameter(string name)
        {
            if (!string.IsNullOrWhiteSpace(_parameter1))
            {
                // Parsed once on first use and reused for every later lookup.
                if (_parameters1 == null)
                { 
                    _parameters1 = StaticConvert.ExtractParameters(this._parameter1);
                }
                if (_parameters1.ContainsKey(name))
                {
                    return _parameters1[name];
                }
            }

            // Named macro parameters carry a leading underscore, so GetParameter("Table") looks
            // for "_Table".
            var namedParameter = _namedParameters.TryGetItem("_" + name);
            if (namedParameter != null)
            {
                return namedParameter.Value;
            }
            return _item.GetParameterString(name);
        }

        protected System.Collections.Generic.List<string> GetParameterList(string name)
        {
            System.Collections.Generic.List<string> list = null;
            var value = this.GetParameter(name);
            // Blank or missing values give an empty list rather than null, so callers can iterate
            // without checks.
            if (string.IsNullOrWhiteSpace(value))
            {
                list = new System.Collections.Generic.List<string>();
            }
            else
            {
                list = value.Split(",", false).ToList();
            }
            return list;
        }

        protected override void Prepare()
		{
		}
	}
}
