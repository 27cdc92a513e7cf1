/*
 * Wraps a batch request as a data container: text fields for service, mode, config and args, plus
 * three named child sets of name/value items for input data, input variables and result variables.
 * Readers convert these on demand. Variables are decrypted and parsed from JSON. Arguments are
 * parsed once from the Args string and cached, and data items are Base64-decoded into DataTables,
 * also cached. Result variables are written back as JSON text, and the set is created on first
 * use. The caches are filled on first read and never cleared, so Args and Data must be final
 * before their readers run.
 */
using System;
using System.Linq;
using Sagede.Core.Data;

namespace LordeTix.cyvaro.SageAPI
{
	public class BatchpadPluginItem : DataContainer
	{
		/// <summary>
		/// Each item carries a table name and Base64-encoded JSON rows, read through GetData.
		/// </summary>
		internal DataContainerSet<VariablenItem> Data
		{
			get { return GetChild<DataContainerSet<VariablenItem>>("Data"); }
			set { SetChild("Data", value); }
		}


		/// <summary>
		/// Input variables; every value except AuthToken is decrypted and JSON-parsed on read.
		/// </summary>
		internal DataContainerSet<VariablenItem> Variables
		{
			get { return GetChild<DataContainerSet<VariablenItem>>("Variables"); }
			set { SetChild("Variables", value); }
		}


		/// <summary>
		/// Output variables written by SetResultVariableValue as JSON text.
		/// </summary>
		internal DataContainerSet<VariablenItem> ResultVariables
		{
			get { return GetChild<DataContainerSet<VariablenItem>>("ResultVariables"); }
			set { SetChild("ResultVariables", value); }
		}




		private System.Collections.Generic.Dictionary<string, string> _args;
		private System.Data.DataTable[] _data;

		public BatchpadPluginItem() { }

		public BatchpadPluginItem(IDataContainerElement dc)
			: base(dc)
		{

		}

		public string Service
		{
			get { return GetValue<string>("Service"); }
			set { this["Service"] = value; }
		}

		public string Mode
		{
			get { return GetValue<string>("Mode"); }
			set { this["Mode"] = value; }
		}

		public string Config
		{
			get { return GetValue<string>("Config"); }
			set { this["Config"] = value; }
		}

		public string Args
		{
			get { return GetValue<string>("Args"); }
			set { this["Args"] = value; }
		}

		public string Message
		{
			get { return GetValue<string>("Message"); }
			set { this["Message"] = value; }
		}

		public bool Executed
		{
			get { return GetValue<bool>("Executed"); }
			set { this["Executed"] = value; }
		}

		public bool Success
		{
			get { return GetValue<bool>("Success"); }
			set { this["Success"] = value; }
		}

        // Variablen

        public System.Collections.Generic.Dictionary<string, string> GetVariablen()
        {
            // Returns the stored values as is, without decryption or JSON parsing, and leaves out
            // the AuthToken entry; if two items share a name the later one wins.
            System.Collections.Generic.Dictionary<string, string> dcVariablen = new System.Collections.Generic.Dictionary<string, string>();

            if (Variables != null)
            {
                foreach (var Variable in Variables)
                {
                    if (!IsAuthToken(Variable.Name))
                    {
                        dcVariablen[Variable.Name] = Variable.Value;
                    }
                }
            }

            return dcVariablen;
        }

        /// <summary>
        /// Decrypts and JSON-parses each value except AuthToken; with forSQL a null result becomes
        /// DBNull.Value so the dictionary can feed SQL parameters directly.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, object> GetVariablenFromJSON(bool forSQL = false)
        {
            System.Collections.Generic.Dictionary<string, object> dcVariablen = new System.Collections.Generic.Dictionary<string, object>();

            if (Variables != null)
            {
                foreach (var Variable in Variables)
                {
                    if (!IsAuthToken(Variable.Name))
                    {
                        object oValue = StaticConvert.FromJSONString(JSONHelper.Decrypt(Variable.Value));
                        if (forSQL && oValue == null)
                        {
                            oValue = DBNull.Value;
                        }
                        dcVariablen[Variable.Name] = oValue;
                    }
                }
            }

            return dcVariablen;
        }

        /// <summary>
        /// Exact, case-sensitive match, so a variable named authtoken is treated as an ordinary
        /// variable.
        /// </summary>
        public static bool IsAuthToken(string name)
        {
            return String.Equals("AuthToken", name);
        }

        /// <summary>
        /// First item whose name matches exactly, or null when the set is missing or has no match.
        /// </summary>
        public VariablenItem GetVariable(string name)
        {
            if (Variables != null)
            {
                return Variables.FirstOrDefault(v => v.Name.Equals(name));
            }

            return null;
        }

        /// <summary>
        /// Null for a missing variable. AuthToken is returned as stored; every other value is
        /// decrypted and then parsed from JSON before the typed getters below convert it.
        /// </summary>
        public object GetVariableValue(string name)
        {
            var vi = GetVariable(name);

            if (vi == null)
            {
                return null;
            }

            if (IsAuthToken(name))
            {
                return vi.Value;
            }

            return StaticConvert.FromJSONString(JSONHelper.Decrypt(vi.Value));
        }

        public string GetVariableString(string name)
        {
            return StaticConvert.AsString(GetVariableValue(name));
        }

        public string GetVariableStringOrNull(string name)
        {
            return StaticConvert.AsStringOrNull(GetVariableValue(name));
        }

        public int GetVariableInteger(string name)
        {
            return StaticConvert.AsInteger(GetVariableValue(name));
        }

        public int? GetVariableIntegerOrNull(string name)
        {
            return StaticConvert.AsIntegerOrNull(GetVariableValue(name));
        }

        /// <summary>
        /// Passes false as the fallback, whereas GetArgsBoolean takes its fallback from the caller.
        /// </summary>
        public bool GetVariableBoolean(string name)
        {
            return StaticConvert.AsBoolean(GetVariableValue(name), false);
        }

        public bool? GetVariableBooleanOrNull(string name)
        {
            return StaticConvert.AsBooleanOrNull(GetVariableValue(name));
        }

        public double GetVariableDouble(string name)
        {
            return StaticConvert.AsDouble(GetVariableValue(name));
        }

        public double? GetVariableDoubleOrNull(string name)
        {
            return StaticConvert.AsDoubleOrNull(GetVariableValue(name));
        }

        public decimal GetVariableDecimal(string name)
        {
            return StaticConvert.AsDecimal(GetVariableValue(name));
        }

        public decimal? GetVariableDecimalOrNull(string name)
        {
            return StaticConvert.AsDecimalOrNull(GetVariableValue(name));
        }

        public DateTime GetVariableDateTime(string name)
        {
            return StaticConvert.AsDateTime(GetVariableValue(name));
        }

        public DateTime? GetVariableDateTimeOrNull(string name)
        {
            return StaticConvert.AsDateTimeOrNull(GetVariableValue(name));
        }

        /// <summary>
        /// Unlike GetVariableValue, this parses the stored text directly without decrypting it and
        /// gives AuthToken no special handling.
        /// </summary>
        public T GetVariableFromJSON<T>(string name)
{
    return StaticConvert.FromJSONString<T>(GetVariable(name)?.Value);
}

        // Ergebnis-Variablen

        public VariablenItem GetResultVariable(string name)
        {
            if (ResultVariables != null)
            {
                return ResultVariables.FirstOrDefault(v => v.Name.Equals(name));
            }

            return null;
        }

        /// <summary>
        /// Updates the value of an existing result variable or appends a new item, creating the
        /// ResultVariables set if needed; the value is stored as JSON text and is not encrypted.
        /// </summary>
        public void SetResultVariableValue(string name, object value)
        {
            var vi = GetResultVariable(name);
            if (vi != null)
            {
                vi.Value = StaticConvert.AsJSONString(value);
            }
            else
            {
                vi = new VariablenItem();
                vi.Name = name;
                vi.Value = StaticConvert.AsJSONString(value);
                if (ResultVariables == null)
                {
                    ResultVariables = new DataContainerSet<VariablenItem>();
                }
                ResultVariables.Add(vi);
            }
        }

        // Argumente

        public System.Collections.Generic.Dictionary<string, string> GetArgs()
        {
            // Args is parsed by ExtractParameters only on the first call, and the same dictionary
            // is returned afterwards even if Args has changed since.
            if (_args == null)
            {
                _args = StaticConvert.ExtractParameters(Args);
            }

            return _args;
        }

        /// <summary>
        /// Null when the name is not among the parsed arguments; the typed Args getters then
        /// convert that null.
        /// </summary>
        public string GetArgs(string name)
        {
            var args = GetArgs();

            if (args.ContainsKey(name))
            {
                return args[name];
            }

            return null;
        }

        public string GetArgsString(string name)
        {
            return StaticConvert.AsString(GetArgs(name));
        }

        public string GetArgsStringOrNull(string name)
        {
            return StaticConvert.AsStringOrNull(GetArgs(name));
        }

        public int GetArgsInteger(string name)
        {
            return StaticConvert.AsInteger(GetArgs(name));
        }

        public int? GetArgsIntegerOrNull(string name)
        {
            return StaticConvert.AsIntegerOrNull(GetArgs(name));
        }

        public bool GetArgsBoolean(string name, bool defaultValue = false)
        {
            return StaticConvert.AsBoolean(GetArgs(name), defaultValue);
        }

        public bool? GetArgsBooleanOrNull(string name)
        {
            return StaticConvert.AsBooleanOrNull(GetArgs(name));
        }

        public double GetArgsDouble(string name)
        {
            return StaticConvert.AsDouble(GetArgs(name));
        }

        public double? GetArgsDoubleOrNull(string name)
        {
            return StaticConvert.AsDoubleOrNull(GetArgs(name));
        }

        public decimal GetArgsDecimal(string name)
        {
            return StaticConvert.AsDecimal(GetArgs(name));
        }

        public decimal? GetArgsDecimalOrNull(string name)
        {
            return StaticConvert.AsDecimalOrNull(GetArgs(name));
        }

        public DateTime GetArgsDateTime(string name)
        {
            return StaticConvert.AsDateTime(GetArgs(name));
        }

        public DateTime? GetArgsDateTimeOrNull(string name)
        {
            return StaticConvert.AsDateTimeOrNull(GetArgs(name));
        }

		/// <summary>
		/// An empty or whitespace argument yields an empty list rather than null; otherwise the
		/// value is passed to Split with a comma separator.
		/// </summary>
		public System.Collections.Generic.List<string> GetParameterList(string name)
		{
			System.Collections.Generic.List<string> list = null;
			var value = GetArgsString(name);
			if (String.IsNullOrWhiteSpace(value))
			{
				list = new System.Collections.Generic.List<string>();
			}
			else
			{
				list = StringExtensions.Split(value, ",", false).ToList();
			}

			return list;
		}

        // Data-Tables

        public System.Data.DataTable[] GetData()
        {
            // Built once. Each Data item with a non-empty value is Base64-decoded, converted from
            // JSON to a DataTable and named after the item. Empty items are skipped, so three
            // items with one empty value give two tables.
            if (_data == null)
            {
                var dtList = new System.Collections.Generic.List<System.Data.DataTable>();

                if (Data != null)
                {
                    foreach (var item in Data)
                    {
                        // Konvertieren
                        if (!String.IsNullOrEmpty(item.Value))
                        {
                            var dt = JSONHelper.ConvertJsonToDataTable(item.Value.Base64Decode(), false);
                            dt.TableName = item.Name;

                            dtList.Add(dt);
                        }
                    }
                }

                _data = dtList.ToArray();
            }

            return _data;
        }

        /// <summary>
        /// Goes through GetVariableString and so through GetVariableValue, which returns AuthToken
        /// without decryption.
        /// </summary>
        public string GetAuthToken()
        {
            return GetVariableString("AuthToken");
        }

    }

}
