using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Sagede.Core.Data;

namespace LordeTix.cyvaro.SageAPI
{
	/// <summary>
	/// Carries one plugin call, with its function name, the raw parameter string and the named
	/// variables in the Variablen child set.
	/// </summary>
	public class ServerPluginItem : DataContainer
    {
		/// <summary>
		/// Filled on the first GetParameters call and reused after that, so a later change to
		/// Parameter is not parsed again.
		/// </summary>
		private Dictionary<string, string> _parameter;

		public ServerPluginItem() {}
		public ServerPluginItem(IDataContainerElement dc) : base(dc) {}

		public string PlugInName
		{
			get { return GetValue<string>("PlugInName"); }
			set { this["PlugInName"] = value; }
		}

		public string FunctionName
		{
			get { return GetValue<string>("FunctionName"); }
			set { this["FunctionName"] = value; }
		}

		public string Parameter
		{
			get { return GetValue<string>("Parameter"); }
			set { this["Parameter"] = value; }
		}

		public string Message
		{
			get { return GetValue<string>("Message"); }
			set { this["Message"] = value; }
		}

		public string APIResult
		{
			get { return GetValue<string>("APIResult"); }
			set { this["APIResult"] = value; }
		}

		internal DataContainerSet<VariablenItem> Variablen
		{
			get { return GetChild<DataContainerSet<VariablenItem>>("Variablen"); }
			set { SetChild("Variablen", value); }
		}

		/// <summary>
		/// Raw values of all variables except AuthToken. An empty set gives an empty dictionary,
		/// and a duplicate name keeps its last value.
		/// </summary>
		public Dictionary<string,string> GetVariablen()
		{
			var dict = new Dictionary<string, string>();
			if (Variablen != null)
			{
				foreach (VariablenItem item in Variablen)
				{
					//Nicht den AuthToken mitschicken, da er aus Sicherheitsgründen nicht an den Server gesendet wird.
					if (!IsAuthToken(item.Name))
					{
						dict[item.Name] = item.Value;
					}
				}
			}
			return dict;
		}

		/// <summary>
		/// System. and Param_ values stay plain text, and all other values are parsed as JSON. If a
		/// value is not valid JSON, the parser throws, and that exception is not caught here.
		/// </summary>
		public Dictionary<string, object> GetVariablenFromJSON(bool forSQL = false)
		{
			var dict = new Dictionary<string, object>();
			if (Variablen != null)
			{
				foreach (VariablenItem item in Variablen)
				{
					//Nicht den AuthToken mitschicken, da er aus Sicherheitsgründen nicht an den Server gesendet wird.
					if (!IsAuthToken(item.Name))
					{
						object obj;

						if (IsSystemParameter(item.Name) || IsUserParameter(item.Name))
						{
							//Systemvariablen bestehen nur aus "einfachem" Text
							obj = item.Value;
						}
						else
						{
							//alle Variablen als JSON lesen, um die bessere Datentypisierung beizubehalten
							obj = StaticConvert.FromJSONString(item.Value);
							// With forSQL, a JSON null becomes DBNull.Value so that it can be
							// bound as a database parameter. Example: "null" gives DBNull.Value
							// and "\"abc\"" gives abc.
							if (forSQL && obj == null)
							{
								obj = DBNull.Value;
							}
						}

						dict[item.Name] = obj;
					}
				}
			}
			return dict;
		}

		/// <summary>
		/// Only the plain fields. AuthToken, System. and Param_ entries are left out.
		/// </summary>
		public Dictionary<string,string> GetFelder()
		{
			var dict = new Dictionary<string, string>();
			if (Variablen != null)
			{
				foreach (VariablenItem item in Variablen)
				{
					//Nicht den AuthToken, Systemparameter oder Userspeicher mitschicken, da diese hier nicht ins gewünschte Format passen.
					if (!IsAuthToken(item.Name) && !IsSystemParameter(item.Name) && !IsUserParameter(item.Name))
					{
						dict[item.Name] = item.Value;
					}
				}
			}
			return dict;
		}

		/// <summary>
		/// Same filter as GetFelder, with values parsed as JSON. forSQL has no default here.
		/// </summary>
		public Dictionary<string, object> GetFelderFromJSON(bool forSQL)
		{
			var dict = new Dictionary<string, object>();
			if (Variablen != null)
			{
				foreach (VariablenItem item in Variablen)
				{
					if (!IsAuthToken(item.Name) && !IsSystemParameter(item.Name) && !IsUserParameter(item.Name))
					{
						object obj = StaticConvert.FromJSONString(item.Value);
						if (forSQL && obj == null)
						{
							obj = DBNull.Value;
						}
						dict[item.Name] = obj;
					}
				}
			}
			return dict;
		}

		public Dictionary<string, string> GetUserParameter()
		{
			var dict = new Dictionary<string, string>();
			if (Variablen != null)
			{
				foreach (VariablenItem item in Variablen)
				{
					if (IsUserParameter(item.Name))
					{
						dict[item.Name] = item.Value;
					}
				}
			}
			return dict;
		}

		/// <summary>
		/// Accepts the name with or without the prefix. Example: "Farbe" looks up "Param_Farbe". An
		/// unknown name gives null.
		/// </summary>
		public string GetUserParameter(string name)
		{
			var parameter = GetUserParameter();
			if (!IsUserParameter(name))
			{
				name = "Param_" + name;
			}
			if (parameter.ContainsKey(name))
			{
				return parameter[name];
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Case-sensitive prefix test. A null name throws.
		/// </summary>
		public static bool IsUserParameter(string name)
		{
			return name.StartsWith("Param_");
		}

		public Dictionary<string, string> GetSystemParameter()
		{
			var dict = new Dictionary<string, string>();
			if (Variablen != null)
			{
				foreach (VariablenItem item in Variablen)
				{
					if (IsSystemParameter(item.Name))
					{
						dict[item.Name] = item.Value;
					}
				}
			}
			return dict;
		}

		public static bool IsSystemParameter(string name)
		{
			return name.StartsWith("System.");
		}

		public static bool IsAuthToken(string name)
		{
			// Exact, case-sensitive match. A null name gives false.
			return String.Equals("AuthToken", name);
		}

		/// <summary>
		/// Returns the first item whose name matches exactly. Every item needs a non-null Name, or
		/// the lookup throws.
		/// </summary>
		public VariablenItem GetVariable(string name)
		{
			if (Variablen != null)
			{
				return Variablen.FirstOrDefault((v) => v.Name.Equals(name));
			}
			return null;
		}

		/// <summary>
		/// A missing variable gives null, which the typed getters below turn into 0, "", false,
		/// MinValue or null.
		/// </summary>
		public object GetVariableValue(string name)
		{
			var item = GetVariable(name);
			if (item == null)
			{
				return null;
			}

			// These names hold plain text, so parsing them as JSON would fail or change the value.
			if (IsUserParameter(name) || IsSystemParameter(name) || IsAuthToken(name))
			{
				//Der UserParameter und der Customer-Token und Systemparameter wird nicht als JSON, sondern als einfacher String übergeben.
				return item.Value;
			}

			return StaticConvert.FromJSONString(item.Value);
		}

		public string GetVariableString(string name)
		{
			var item = GetVariableValue(name);
			return StaticConvert.AsString(item);
		}

		public string GetVariableStringOrNull(string name)
		{
			var item = GetVariableValue(name);
			return StaticConvert.AsStringOrNull(item);
		}

		public int GetVariableInteger(string name)
		{
			var item = GetVariableValue(name);
			return StaticConvert.AsInteger(item);
		}

		public int? GetVariableIntegerOrNull(string name)
		{
			var item = GetVariableValue(name);
			return StaticConvert.AsIntegerOrNull(item);
		}

		public bool GetVariableBoolean(string name)
		{
			var item = GetVariableValue(name);
			return StaticConvert.AsBoolean(item);
		}

		public bool? GetVariableBooleanOrNull(string name)
		{
			var item = GetVariableValue(name);
			return StaticConvert.AsBooleanOrNull(item);
		}

		public double GetVariableDouble(string name)
		{
			var item = GetVariableValue(name);
			return StaticConvert.AsDouble(item);
		}

		public double? GetVariableDoubleOrNull(string name)
		{
			var item = GetVariableValue(name);
			return StaticConvert.AsDoubleOrNull(item);
		}

		public decimal GetVariableDecimal(string name)
		{
			var item = GetVariableValue(name);
			return StaticConvert.AsDecimal(item);
		}

		public decimal? GetVariableDecimalOrNull(string name)
		{
			var item = GetVariableValue(name);
			return StaticConvert.AsDecimalOrNull(item);
		}

		public DateTime GetVariableDateTime(string name)
		{
			var item = GetVariableValue(name);
			return StaticConvert.AsDateTime(item);
		}

		public DateTime? GetVariableDateTimeOrNull(string name)
		{
			var item = GetVariableValue(name);
			return StaticConvert.AsDateTimeOrNull(item);
		}

		/// <summary>
		/// The raw value goes straight to the typed deserializer. A missing variable passes null to
		/// it.
		/// </summary>
		public T GetVariableFromJSON<T>(string name)
		{
			var item = GetVariable(name);
			return StaticConvert.FromJSONString<T>(item?.Value);
		}

		/// <summary>
		/// Replaces the whole set, including AuthToken if it is among the keys. A null argument
		/// leaves the current set unchanged.
		/// </summary>
		public void SetVariablen(Dictionary<string,string> newVariablen)
		{
			if (newVariablen != null)
			{
				Variablen = new DataContainerSet<VariablenItem>();
				foreach (KeyValuePair<string, string> pair in newVariablen)
				{
					var variable = new VariablenItem();
					variable.Name = pair.Key;
					variable.Value = pair.Value;
					Variablen.Add(variable);
                }
			}
        }

		/// <summary>
		/// Stores the text as it is, with no JSON encoding. For a new name, Variablen must already
		/// exist, because Add is called on it.
		/// </summary>
		public void SetVariableValue(string name, string value)
		{
			var variable = GetVariable(name);
			if (variable != null)
			{
				variable.Value = value;
			}
			else
			{
				variable = new VariablenItem();
				variable.Name = name;
				variable.Value = value;
				Variablen.Add(variable);
			}
		}

		/// <summary>
		/// Stores JSON. Example: the string abc is stored as "abc" with quotes, which
		/// GetVariableValue turns back into abc for names without a prefix.
		/// </summary>
		public void SetVariableValueJSON(string name, object value)
		{
			var variable = GetVariable(name);
			if (variable != null)
			{
				variable.Value = StaticConvert.AsJSONString(value);
			}
			else
			{
				variable = new VariablenItem();
				variable.Name = name;
				variable.Value = StaticConvert.AsJSONString(value);
				Variablen.Add(variable);
            }
		}

		public Dictionary<string, string> GetParameters()
		{
			if (_parameter == null)
			{
				_parameter = StaticConvert.ExtractParameters(Parameter);
			}
			return _parameter;
		}

		/// <summary>
		/// Names are matched case-sensitively. A missing name gives null.
		/// </summary>
		public string GetParameter(string name)
		{
			var parameter = GetParameters();
			if (parameter.ContainsKey(name))
			{
				return parameter[name];
			}
			else
			{
				return null;
			}
		}

		public string GetParameterString(string name)
		{
			var param = GetParameter(name);
			return StaticConvert.AsString(param);
		}

		public string GetParameterStringOrNull(string name)
		{
			var param = GetParameter(name);
			return StaticConvert.AsStringOrNull(param);
		}

		public int GetParameterInteger(string name)
		{
			var param = GetParameter(name);
			return StaticConvert.AsInteger(param);
		}

		public int? GetParameterIntegerOrNull(string name)
		{
			var param = GetParameter(name);
			return StaticConvert.AsIntegerOrNull(param);
		}

		/// <summary>
		/// defaultValue is used when the parameter is missing, empty or cannot be converted.
		/// </summary>
		public bool GetParameterBoolean(string name, bool defaultValue = false)
		{
			var param = GetParameter(name);
			return StaticConvert.AsBoolean(param, defaultValue);
		}

		public bool? GetParameterBooleanOrNull(string name)
		{
			var param = GetParameter(name);
			return StaticConvert.AsBooleanOrNull(param);
		}

		public double GetParameterDouble(string name)
		{
			var param = GetParameter(name);
			return StaticConvert.AsDouble(param);
		}

		public double? GetParameterDoubleOrNull(string name)
		{
			var param = GetParameter(name);
			return StaticConvert.AsDoubleOrNull(param);
		}

		public decimal GetParameterDecimal(string name)
		{
			var param = GetParameter(name);
			return StaticConvert.AsDecimal(param);
		}

		public decimal? GetParameterDecimalOrNull(string name)
		{
			var param = GetParameter(name);
			return StaticConvert.AsDecimalOrNull(param);
		}

		public DateTime GetParameterDateTime(string name)
		{
			var param = GetParameter(name);
			return StaticConvert.AsDateTime(param);
		}

		public DateTime? GetParameterDateTimeOrNull(string name)
		{
			var param = GetParameter(name);
			return StaticConvert.AsDateTimeOrNull(param);
		}

		public List<string> GetParameterList(string name)
		{
			List<string> param = null;
			var str = GetParameterString(name);
			// A missing or blank parameter gives an empty list rather than null.
			if (String.IsNullOrWhiteSpace(str))
			{
				param = new List<string>();
			}
			else
			{
				param = str.Split(",", false).ToList();
			}
			return param;
		}

		/// <summary>
		/// Read as plain text, not JSON. A missing token gives "".
		/// </summary>
		public string GetAuthToken()
		{
			return GetVariableString("AuthToken");
		}
	}

	/// <summary>
	/// Conversions that treat null, DBNull and "" as empty. On empty input they return a default
	/// (0, "", false, MinValue) or null, and conversion errors are caught the same way.
	/// </summary>
	public static class StaticConvert
	{
        /// <summary>
        /// Überprüft den Wert, ob er leer ist und kürzt ihn ggf. mit der angegebenen Maximallänge.
        /// </summary>
        /// <param name="value">zu prüfender Wert, dabei sind null, DBNull und String.Empty leer</param>
        public static string AsString(object value, int maxLength)
		{
			var result = AsString(value);
			// A maxLength of 0 or less means no limit. Example: "abcdef" with 4 gives "abcd".
			if (maxLength > 0 && result.Length > maxLength)
			{
				result = result.Substring(0, maxLength);
			}
			return result;
		}

		/// <summary>
		/// Überprüft den Wert, ob er leer ist
		/// </summary>
		/// <param name="value">zu prüfender Wert, dabei sind null, DBNull und String.Empty leer</param>
		public static string AsString(this object value)
		{
			if (IsEmpty(value))
			{
				return String.Empty;
			}

			// Enums are written as their number. Example: a member with value 2 gives "2".
			if (value.GetType().IsEnum)
			{
				return Convert.ToInt32(value).ToString();
			}

			return value.ToString();
        }

		/// <summary>
		/// Überprüft den Wert, ob er leer ist
		/// </summary>
		/// <param name="value">zu prüfender Wert, dabei sind null, DBNull und String.Empty leer</param>
		public static string AsStringOrNull(object value)
		{
			if (IsEmpty(value))
			{
				return null;
			}

			return AsString(value);
		}

		public static bool IsNull(object value)
		{
			if (value == null)
			{
				return true;
			}

			if (Convert.IsDBNull(value))
			{
				return true;
			}

			return false;
		}

		public static bool IsEmpty(object value)
		{
			if (IsNull(value))
			{
				return true;
			}

			// A string of spaces does not count as empty.
			if (value is string && String.IsNullOrEmpty(Convert.ToString(value)))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Überprüft den Wert, ob er leer ist
		/// </summary>
		/// <param name="value">zu prüfender Wert, dabei sind null, DBNull und String.Empty leer</param>
		public static int AsInteger(this object value)
		{
			// Boolean words are matched in German and English, in any case. A string word "true"
			// gives 1, but a bool true gives -1.
			if (IsEmpty(value))
			{
				return 0;
			}

			try
			{
				if (value is string)
				{
					//Cast von bool in int
					string val = Convert.ToString(value).ToLower();
					if (val == "falsch" || val == "false" || val == "nein")
					{
						return 0;
					}
					else if (val == "wahr" || val == "true" || val == "ja")
					{
						return 1;
					}
				}

				if (value is bool)
				{
					bool val = (bool)value;
					if (val)
					{
						//Der interne Wert von Access für true ist "-1"
						return -1;
					}
					else
					{
						return 0;
					}
				}

				// Fractional numbers round to even. Example: 2.5 gives 2 and 3.5 gives 4. A string
				// such as "12.7" does not parse and gives 0.
				return Convert.ToInt32(value);
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// Überprüft den Wert, ob er leer ist
		/// </summary>
		/// <param name="value">zu prüfender Wert, dabei sind null, DBNull und String.Empty leer</param>
		public static int? AsIntegerOrNull(object value)
		{
			// Unlike AsInteger, input that cannot be converted gives null. Callers can use this to
			// tell it apart from a real 0.
			if (IsEmpty(value))
			{
				return null;
			}

			if (value.GetType() == typeof(int?))
			{
				return (int?)value;
			}

			try
			{
				if (value is string)
				{
					//Cast von bool in int
					string val = Convert.ToString(value).ToLower();
					if (val == "falsch" || val == "false" || val == "nein")
					{
						return 0;
					}
					else if (val == "wahr" || val == "true" || val == "ja")
					{
						return 1;
					}
				}

				if (value is bool)
				{
					bool val = (bool)value;
					if (val)
					{
						//Der interne Wert von Access für true ist "-1"
						return -1;
					}
					else
					{
						return 0;
					}
				}

				return Convert.ToInt32(value);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Überprüft den Wert, ob er leer ist
		/// </summary>
		/// <param name="value">zu prüfender Wert, dabei sind null, DBNull und String.Empty leer</param>
		public static short AsShort(object value)
		{
			if (IsEmpty(value))
			{
				return 0;
			}

			try
			{
				if (value is string)
				{
					//Cast von bool in int
					string val = Convert.ToString(value).ToLower();
					if (val == "falsch" || val == "false" || val == "nein")
					{
						return 0;
					}
					else if (val == "wahr" || val == "true" || val == "ja")
					{
						return 1;
					}
				}

				if (value is bool)
				{
					bool val = (bool)value;
					if (val)
					{
						//Der interne Wert von Access für true ist "-1"
						return -1;
					}
					else
					{
						return 0;
					}
				}

				// A value outside the short range throws an overflow exception, which is caught.
				// Example: 40000 gives 0.
				return Convert.ToInt16(value);
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// Überprüft den Wert, ob er leer ist
		/// </summary>
		/// <param name="value">zu prüfender Wert, dabei sind null, DBNull und String.Empty leer</param>
		public static short? AsShortOrNull(object value)
		{
			if (IsEmpty(value))
			{
				return null;
			}

			if (value.GetType() == typeof(short?))
			{
				return (short?)value;
			}

			try
			{
				if (value is string)
				{
					//Cast von bool in int
					string val = Convert.ToString(value).ToLower();
					if (val == "falsch" || val == "false" || val == "nein")
					{
						return 0;
					}
					else if (val == "wahr" || val == "true" || val == "ja")
					{
						return 1;
					}
				}

				if (value is bool)
				{
					bool val = (bool)value;
					if (val)
					{
						//Der interne Wert von Access für true ist "-1"
						return -1;
					}
					else
					{
						return 0;
					}
				}

				return Convert.ToInt16(value);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Überprüft den Wert, ob er leer ist
		/// </summary>
		/// <param name="value">zu prüfender Wert, dabei sind null, DBNull und String.Empty leer</param>
		public static double AsDouble(object value)
		{
			if (IsEmpty(value))
			{
				return 0;
			}

			try
			{
				// Strings are parsed with the current culture. Example: under a German culture
				// "1,5" gives 1.5.
				return Convert.ToDouble(value);
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// Überprüft den Wert, ob er leer ist
		/// </summary>
		/// <param name="value">zu prüfender Wert, dabei sind null, DBNull und String.Empty leer</param>
		public static double? AsDoubleOrNull(object value)
		{
			if (IsEmpty(value))
			{
				return null;
			}

			if (value.GetType() == typeof(double?))
			{
				return (double?)value;
			}

			try
			{
				return Convert.ToDouble(value);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Überprüft den Wert, ob er leer ist
		/// </summary>
		/// <param name="value">zu prüfender Wert, dabei sind null, DBNull und String.Empty leer</param>
		public static decimal AsDecimal(object value)
		{
			if (IsEmpty(value))
			{
				return decimal.Zero;
			}

			try
			{
				return Convert.ToDecimal(value);
			}
			catch
			{
				return decimal.Zero;
			}
		}

		/// <summary>
		/// Überprüft den Wert, ob er leer ist
		/// </summary>
		/// <param name="value">zu prüfender Wert, dabei sind null, DBNull und String.Empty leer</param>
		public static decimal? AsDecimalOrNull(object value)
		{
			if (IsEmpty(value))
			{
				return null;
			}

			if (value.GetType() == typeof(decimal?))
			{
				return (decimal?)value;
			}

			try
			{
				return Convert.ToDecimal(value);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Überprüft den Wert, ob er leer ist
		/// </summary>
		/// <param name="value">zu prüfender Wert, dabei sind null, DBNull und String.Empty leer</param>
		public static byte AsByte(object value)
		{
			if (IsEmpty(value))
			{
				return 0;
			}

			try
			{
				// Values outside 0 to 255 throw and give 0.
				return Convert.ToByte(value);
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// Überprüft den Wert, ob er leer ist
		/// </summary>
		/// <param name="value">zu prüfender Wert, dabei sind null, DBNull und String.Empty leer</param>
		public static DateTime AsDateTime(object value)
		{
			if (IsEmpty(value))
			{
				return DateTime.MinValue;
			}

			try
			{
				//Strange, aber das kommt wirklich vor:
				var datetime = Convert.ToDateTime(value);
				// Any time on 1 January of year 1 counts as no date. Example: 0001-01-01 12:00
				// gives MinValue.
				if (datetime.Day == 1 && datetime.Month == 1 && datetime.Year == 1)
				{
					return DateTime.MinValue;
				}
				return datetime;
			}
			catch
			{
				return DateTime.MinValue;
			}
		}

		/// <summary>
		/// Überprüft den Wert, ob er leer ist
		/// </summary>
		/// <param name="value">zu prüfender Wert, dabei sind null, DBNull und String.Empty leer</param>
		public static DateTime? AsDateTimeOrNull(object value)
		{
			if (IsEmpty(value))
			{
				return null;
			}

			if (value.GetType() == typeof(DateTime?))
			{
				return (DateTime?)value;
			}

			try
			{
				//Strange, aber das kommt wirklich vor:
				var datetime = Convert.ToDateTime(value);
				if (datetime.Day == 1 && datetime.Month == 1 && datetime.Year == 1)
				{
					return null;
				}
				// MinValue and any time on 1 January of year 1 both mean no date here.
				if (datetime == DateTime.MinValue)
				{
					return null;
				}
				return datetime;
			}
			catch
			{
				return null;
			}
		}

		public static string AsDatumString(DateTime? value)
		{
			// Null is written as "0001-01-01".
			return String.Format("{0:yyyy-MM-dd}", value ?? DateTime.MinValue);
		}

		/// <summary>
		/// Null gives today. Otherwise the time part is dropped.
		/// </summary>
		public static DateTime AsDate(this DateTime? datum)
		{
			if (datum.HasValue)
			{
				return datum.Value.Date;
			}
			else
			{
				return DateTime.Today;
			}
		}

		/// <summary>
		/// Überprüft den Wert, ob er leer ist
		/// </summary>
		/// <param name="value">zu prüfender Wert, dabei sind null, DBNull und String.Empty leer</param>
		public static bool AsBoolean(object value, bool defaultValue = false)
		{
			// The German and English words are checked first. Any other string goes through
			// AsInteger, so "-1" gives true, and "abc" gives false rather than defaultValue.
			if (IsEmpty(value))
			{
				return defaultValue;
			}

			try
			{
				if (value is string)
				{
					// Access kennt keine Typdefinition bool und auch kein False bzw. True
					//deshalb müssen diese textuellen Darstellungen von bool auch von false und true unterschieden werden.
					string val = Convert.ToString(value).ToLower();
					if (val == "falsch" || val == "false" || val == "nein")
					{
						return false;
					}
					else if (val == "wahr" || val == "true" || val == "ja")
					{
						return true;
					}
					else
					{
						// Und im allerschlimmsten Fall ist einfach nur eine Zahl übergeben worden !!!
						// z.B.: { "name" : "artin_IstAktiv", "value": "-1" }
						return AsInteger(value) != 0;
					}
				}

				return Convert.ToBoolean(value);
			}
			catch
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// Überprüft den Wert, ob er leer ist
		/// </summary>
		/// <param name="value">zu prüfender Wert, dabei sind null, DBNull und String.Empty leer</param>
		public static bool? AsBooleanOrNull(object value)
		{
			// Unlike AsBoolean, strings go straight to Convert.ToBoolean, so only true and false
			// are accepted. "ja" or "1" gives null.
			if (IsEmpty(value))
			{
				return null;
			}

            if (value.GetType() == typeof(bool?))
            {
                return (bool?)value;
            }

            try
            {
                return Convert.ToBoolean(value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Überprüft den Wert, ob er leer ist
        /// </summary>
        /// <param name="Value">zu prüfender Wert, dabei sind null, DBNull und String.Empty leer</param>
        public static byte AsBit(object Value)
		{
			// Gives 1 or 0, following the rules of AsBoolean.
			if (IsEmpty(Value))
			{
				return 0;
			}

			try
			{
				if (AsBoolean(Value))
				{
					return 1;
				}
				else
				{
					return 0;
				}
			}
			catch (Exception)
			{
				return 0;
			}
		}

		/// <summary>
		/// Überprüft den Wert, ob er leer ist
		/// </summary>
		/// <param name="value">zu prüfender Wert, dabei sind null, DBNull und String.Empty leer</param>
		public static byte[] AsBinary(object value)
		{
			if (IsEmpty(value))
			{
				return null;
			}

			try
			{
				// Any value that is not a byte array gives null.
				return value as byte[];
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Überprüft den Typ der übergebenen Variable und gibt den Nullable-Type zurück.
		/// </summary>
		/// <typeparam name="T">Typ, der überprüft werden soll (z.B.: Integer, Nullable(Integer))</typeparam>
		/// <param name="o">Variable vom T-Typ</param>
		public static bool IsOfNullableType<T>(T o)
		{
			return Nullable.GetUnderlyingType(typeof(T)) != null;
		}

		/// <summary>
		/// length must not be negative. Shorter text is returned whole.
		/// </summary>
		public static string LeftStr(string text, int length)
		{
			if (String.IsNullOrEmpty(text))
			{
				return String.Empty;
			}
			if (text.Length <= length)
			{
				return text;
			}
			return text.Substring(0, length);
		}

		/// <summary>
		/// Example: "abcdef" with 2 gives "ef".
		/// </summary>
		public static string RightStr(string text, int length)
		{
			if (String.IsNullOrEmpty(text))
			{
				return String.Empty;
			}
			if (text.Length <= length)
			{
				return text;
			}
			return text.Substring(text.Length - length, length);
		}

		/// <summary>
		/// The separator is added only between two non-empty parts. Example: ("a","b") gives
		/// "a\r\nb" and ("","b") gives "b".
		/// </summary>
		public static string Append(string text, string append, string separator = "\r\n")
		{
            if (text == null)
            {
                text = String.Empty;
            }

			if (!String.IsNullOrEmpty(append))
			{
				if (!String.IsNullOrEmpty(text))
				{
					text += separator;
                }
				text += append;
			}
			return text;
		}

		/// <summary>
		/// A name starts with a letter, umlaut or ß. The value is one of: up to two characters
		/// without quotes or ';', longer unquoted text, or a quoted text up to its closing quote, which may contain ';'.
		/// Each pair ends at ';' or at the end of the text.
		/// </summary>
		private static Regex _parameterMatcher = new Regex("([a-zA-ZäöüÄÖÜß][a-zA-Z0-9_äöüÄÖÜß]*):=([^\"';]{0,2}|[^\"';][^;]*[^\"';]|\"[^\"]*\"|'[^']*')(;|$)");
		public static string ExtractParameter(string expression, string arg, string defaultValue = "")
		{
			// An empty expression or name gives "", not defaultValue. defaultValue is returned
			// only when name:= is not found.
			if (String.IsNullOrWhiteSpace(expression) || String.IsNullOrWhiteSpace(arg))
			{
				return String.Empty;
			}
			int pos = expression.IndexOf(arg + ":=");
			// The name must not be the end of a longer name, so "Table" does not match "XTable:=".
			while (pos > 0 && (char.IsLetterOrDigit(expression[pos - 1]) || expression[pos - 1] == '_'))
			{
				pos = expression.IndexOf(arg + ":=", pos + 1);
			}
			if (pos >= 0)
			{
				pos += arg.Length + 2;
				int count = 0;
				// A quoted value first runs to its closing quote. The value runs to the next ';' or
				// to the end, and the quotes are removed after that.
				if (pos < expression.Length && (expression[pos] == '"' || expression[pos] == '\''))
				{
					count = Math.Max(0, expression.IndexOf(expression[pos], pos + 1) - pos);
				}
				while (pos + count < expression.Length && expression[pos + count] != ';')
				{
					count++;
				}
				return RemoveQuotes(expression.Substring(pos, count));
			}
			return defaultValue;
		}

		public static Dictionary<string, string> ExtractParameters(string expression)
		{
			var parameter = new Dictionary<string, string>();
			if (!String.IsNullOrEmpty(expression))
			{
				// Example: Modus:=Test;Datei:="a;b" gives Modus=Test and Datei=a;b. A repeated
				// name keeps its last value.
				MatchCollection matches = _parameterMatcher.Matches(expression);
				foreach (Match m in matches)
				{
					string name = m.Groups[1].Value;
					string value = RemoveQuotes(m.Groups[2].Value);
					parameter[name] = value;
				}
			}
			return parameter;
		}

		/// <summary>
		/// Entfernt aus der angegebenen Zeichenkette die umschließenden Apostrophen bzw. Quotes.
		/// </summary>
		/// <param name="stringVal"></param>
		public static string RemoveQuotes(string stringVal)
		{
			// Only one pair of outer quotes is removed, and the rest is trimmed. Example: 'abc '
			// gives abc.
			if (String.IsNullOrWhiteSpace(stringVal))
			{
				return String.Empty;
			}
			// Hier handelt es sich um einen String.
			if ((stringVal.StartsWith("'") && stringVal.EndsWith("'")) ||
				(stringVal.StartsWith("\"") && stringVal.EndsWith("\"")))
			{
				// Umschließende Zeichen entfernen
				return stringVal.Substring(1, stringVal.Length - 2).Trim();
			}
			return stringVal.Trim();
		}

		/// <summary>
		/// Formatiert Dateipfade ins Windows Format bzw. bereinigt UNC
		/// </summary>
		/// <param name="path">Dateipfad</param>
		public static string CleanPath(this string path)
		{
			if (String.IsNullOrWhiteSpace(path))
			{
				return String.Empty;
			}

			path = path.Replace('/', '\\');

			var isUNC = path.StartsWith(@"\\");
			// One pass only, so a run of three backslashes becomes two. The leading pair of a UNC
			// path is added back below.
			path = path.Replace(@"\\", @"\");
			if (isUNC)
			{
				path = @"\" + path;
			}
			return path;
		}

		/// <summary>
		/// A null input gives an empty dictionary. The values stay strings.
		/// </summary>
		public static Dictionary<string, object> ToObjDictionary(Dictionary<string, string> dict)
		{
			var newDict = new Dictionary<string, object>();
			if (dict == null)
			{
				return newDict;
			}
			foreach (KeyValuePair<string, string> pair in dict)
			{
				newDict.Add(pair.Key, pair.Value);
			}
			return newDict;
		}

		private static readonly JavaScriptSerializer _jsonSerializer = new JavaScriptSerializer();

		public static string AsJSONString(object value)
		{
			return _jsonSerializer.Serialize(value);
		}

		public static T FromJSONString<T>(string jsonString)
		{
			return _jsonSerializer.Deserialize<T>(jsonString);
		}

		public static object FromJSONString(string jsonString)
		{
			return _jsonSerializer.DeserializeObject(jsonString);
		}
	}
}
