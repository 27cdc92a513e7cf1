using System;
using System.Collections.Generic;

namespace LordeTix.Beleggenerator
{
    /// <summary>
    /// Diverse Konvertierroutine
    /// </summary>
    internal static class Converter
    {
        /// <summary>
        /// Wie AsString mit maximaler Länge des strings
        /// </summary>
        public static string AsString(object value, int maxLength)
        {
            string text = AsString(value);
            // A maxLength of zero or below means no limit. For example, "Hauptstrasse" with
            // maxLength 5 gives "Haupt".
            if ((maxLength > 0) && (text.Length > maxLength))
                text = text.Substring(0, maxLength);
            return text;
        }

        /// <summary>
        /// Konvertiert einen wert in einen string auch wenn er null ist
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string AsString(this object value)
        {
            // null, DBNull and "" all give empty text. A string of blanks is returned unchanged.
            if (IsEmpty(value))
                return string.Empty;

            // Enums are written as their number, not their name, so a member with value 2 gives
            // "2". This matches AsType, which turns enums into int.
            if (value.GetType().IsEnum)
                return Convert.ToInt32(value).ToString();
            return value.ToString();
        }

        /// <summary>
        /// Konvertiert einen wert in einen string auch wenn er null ist
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string AsStringOrNull(object value)
        {
            // Unlike AsString, null, DBNull and "" come back as null rather than as empty text.
            if (IsEmpty(value))
                return null;

            if (value.GetType().IsEnum)
                return Convert.ToInt32(value).ToString();
            return value.ToString();
        }

        /// <summary>
        /// Prüft ob der wert DBNull ist
        /// </summary>
        /// <returns></returns>
        public static bool IsDBNull(object value)
        {
            if (value == null)
                return true;

            if (Convert.IsDBNull(value))
                return true;

            return false;
        }

        /// <summary>
        /// Prüft ob der wert null ist
        /// </summary>
        /// <returns></returns>
        public static bool IsEmpty(object value)
        {
            if (IsDBNull(value))
                return true;

            // Besides null and DBNull, only the empty string counts as empty. Blanks, 0 and false
            // do not.
            if (value is string && string.IsNullOrEmpty(Convert.ToString(value)))
                return true;
            return false;
        }

        /// <summary>
        /// Konvertiert einen wert in einen int false-> 0, true -> -1
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static int AsInteger(object value)
        {
            if (IsEmpty(value))
                return 0;

            try
            {
                if (value is string)
                {
                    // The German and English words are checked before the numeric parse, which
                    // would throw on them. Case is ignored, so "JA" and "Wahr" give -1; any other
                    // text goes on to Convert.ToInt32.
                    string text = Convert.ToString(value).ToLower();
                    if (text == "falsch" || text == "false" || text == "nein")
                        return 0;
                    else if (text == "wahr" || text == "true" || text == "ja")
                        return -1;
                }
                if (value is bool)
                    return ((bool)value ? -1 : 0);

                // Text that is not a whole number, such as "12,5" or "abc", and numbers outside
                // the int range throw and end as 0. Doubles are rounded to even, so 2.5 gives 2.
                return Convert.ToInt32(value);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Konvertiert einen wert in einen Nullable-int 
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static int? AsIntegerOrNull(this object value)
        {
            if (IsEmpty(value))
                return null;

            try
            {
                if (value is string)
                {
                    string text = Convert.ToString(value).ToLower();
                    if (text == "falsch" || text == "false" || text == "nein")
                        return 0;
                    else if (text == "wahr" || text == "true" || text == "ja")
                        return -1;
                }
                if (value is bool)
                    return ((bool)value ? -1 : 0);

                // Failures give null here, so a caller can tell them apart from a real 0.
                return Convert.ToInt32(value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Konvertiert einen wert in einen short false-> 0, true -> -1
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static short AsShort(object value)
        {
            if (IsEmpty(value))
                return 0;

            try
            {
                if (value is string)
                {
                    string text = Convert.ToString(value).ToLower();
                    if (text == "falsch" || text == "false" || text == "nein")
                        return 0;
                    else if (text == "wahr" || text == "true" || text == "ja")
                        return -1;
                }
                if (value is bool)
                    return ((bool)value ? (short)-1 : (short)0);

                // Values outside -32768..32767, such as 40000, throw and end as 0.
                return Convert.ToInt16(value);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Konvertiert einen wert in einen Nullable-short
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static short? AsShortOrNull(object value)
        {
            if (IsEmpty(value))
                return null;

            try
            {
                if (value is string)
                {
                    string text = Convert.ToString(value).ToLower();
                    if (text == "falsch" || text == "false" || text == "nein")
                        return 0;
                    else if (text == "wahr" || text == "true" || text == "ja")
                        return -1;
                }
                if (value is bool)
                    return ((bool)value ? (short?)-1 : (short?)0);
                return Convert.ToInt16(value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Konvertiert einen wert in einen byte false-> 0, true -> -1
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static byte AsByte(object value)
        {
            if (IsEmpty(value))
                return 0;

            try
            {
                // True maps to 1 here, not -1 as in the int and short variants, because a byte
                // cannot hold a negative value.
                if (value is string)
                {
                    string text = Convert.ToString(value).ToLower();
                    if (text == "falsch" || text == "false" || text == "nein")
                        return 0;
                    else if (text == "wahr" || text == "true" || text == "ja")
                        return 1;
                }
                if (value is bool)
                    return ((bool)value ? (byte)1 : (byte)0);
                // Values outside 0..255, such as 300 or -1, throw and end as 0.
                return Convert.ToByte(value);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Konvertiert einen wert in einen Nullable-byte
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static byte? AsByteOrNull(object value)
        {
            if (IsEmpty(value))
                return null;

            try
            {
                if (value is string)
                {
                    string text = Convert.ToString(value).ToLower();
                    if (text == "falsch" || text == "false" || text == "nein")
                        return 0;
                    else if (text == "wahr" || text == "true" || text == "ja")
                        return 1;
                }
                if (value is bool)
                    return ((bool)value ? (byte?)1 : (byte?)0);
                return Convert.ToByte(value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Konvertiert einen wert in einen double
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static double AsDouble(object value)
        {
            if (IsEmpty(value))
                return 0;

            try
            {
                // Strings are parsed with the current culture. Under a German culture "1,5" gives
                // 1.5, and "1.5" gives 15 because '.' is read as a group separator.
                return Convert.ToDouble(value);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Konvertiert einen wert in einen nullable-double
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static double? AsDoubleOrNull(this object value)
        {
            if (IsEmpty(value))
                return null;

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
        /// Konvertiert einen wert in einen decimal
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static decimal AsDecimal(object value)
        {
            if (IsEmpty(value))
                return 0;

            try
            {
                // Parsing follows the same culture rule as AsDouble. Failures give 0, so 0 cannot
                // be told apart from an unreadable value.
                return Convert.ToDecimal(value);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Konvertiert einen wert in einen nullable-decimal
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static decimal? AsDecimalOrNull(object value)
        {
            if (IsEmpty(value))
                return null;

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
        /// Konvertiert einen wert in einen datetime
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static DateTime AsDateTime(object value)
        {
            if (IsEmpty(value))
                return DateTime.MinValue;

            try
            {
                DateTime dateValue = Convert.ToDateTime(value);
                // 1 January of year 1 at any time of day is treated as "no date" and becomes
                // DateTime.MinValue, which drops the time part. Every later value passes
                // unchanged.
                if (dateValue.Day == 1 && dateValue.Month == 1 && dateValue.Year == 1)
                    return DateTime.MinValue;

                return dateValue;
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Konvertiert einen wert in einen nullable-datetime
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static DateTime? AsDateTimeOrNull(object value)
        {
            if (IsEmpty(value))
                return null;

            try
            {
                DateTime dateValue = Convert.ToDateTime(value);
                // The same default date gives null here, so a stored year-1 default reads as
                // missing.
                if (dateValue.Day == 1 && dateValue.Month == 1 && dateValue.Year == 1)
                    return null;

                return dateValue;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A missing date falls back to today. A given date loses its time of day, so 14:30 becomes
        /// midnight of the same day.
        /// </summary>
        public static DateTime AsDate(DateTime? datum)
        {
            if (datum.HasValue) return datum.Value.Date;
            return DateTime.Today;
        }

        /// <summary>
        /// Konvertiert einen wert in einen boolean
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool AsBoolean(this object value)
        {
            if (IsEmpty(value))
                return false;

            try
            {
                if (value is string)
                {
                    string text = Convert.ToString(value).ToLower();
                    if (text == "falsch" || text == "false" || text == "nein")
                        return false;
                    else if (text == "wahr" || text == "true" || text == "ja")
                        return true;

                    // Other text goes through AsInteger. "1" or "-1" gives true, "0" gives false,
                    // and text that is not a number, such as "x", gives false.
                    return (AsInteger(value) != 0);
                }

                // Numbers other than zero give true. Types Convert.ToBoolean cannot handle, such
                // as DateTime, throw and give false.
                return Convert.ToBoolean(value);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Wandelt auf einen ValueType, unterstützt Nullable und Enums
        /// </summary>
        /// <param name="value"></param>
        /// <param name="valueType"></param>
        /// <returns></returns>
        public static object AsType(object value, Type valueType = null)
        {
            // DBNull is turned into null first, so neither the typed converters nor the untyped
            // return below ever hand DBNull back.
            if (IsDBNull(value))
                value = null;

            if (valueType == null)
                return value;

            // A non-nullable target never yields null; for example, int gets 0 for a missing
            // value, while int? gets null.
            if (valueType == typeof(string))
                return AsStringOrNull(value);
            else if (valueType == typeof(short))
                return AsShort(value);
            else if (valueType == typeof(short?))
                return AsShortOrNull(value);
            else if (valueType == typeof(int))
                return AsInteger(value);
            else if (valueType == typeof(int?))
                return AsIntegerOrNull(value);
            else if (valueType == typeof(double))
                return AsDouble(value);
            else if (valueType == typeof(double?))
                return AsDoubleOrNull(value);
            else if (valueType == typeof(decimal))
                return AsDecimal(value);
            else if (valueType == typeof(decimal?))
                return AsDecimalOrNull(value);
            else if (valueType == typeof(DateTime))
                return AsDateTime(value);
            else if (valueType == typeof(DateTime?))
                return AsDateTimeOrNull(value);
            else if (valueType == typeof(bool))
                return AsBoolean(value);
            else if (valueType.IsEnum)
                return AsInteger(value);
            // Types not listed above, such as byte, long or float, come back unconverted. Enums
            // come back as an int, not as the enum type.
            return value;
        }

        /// <summary>
        /// Erstellt aus dem Objektwert wieder ein Datenbankstandard-NULL-Wert oder einen String oder ein Zahl oder ein Datum
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static object AsNull(object value)
        {
            // This reverses the DBNull step in AsType: null becomes DBNull.Value so it can be
            // written to a database parameter. Every other value is passed on unchanged.
            if (value == null)
                return DBNull.Value;
            return value;
        }

        /// <summary>
        /// Ermittelt die Kanlenderwoche wie in Europa üblich, also erste Woche mit 4 Tagen im Januar, nicht wie in Amerika mit 1. Januar
        /// </summary>
        /// <param name="datum"></param>
        /// <returns></returns>
        public static int Kalenderwoche(DateTime datum)
        {
            // The calendar comes from the current culture, but the week rule and the Monday start
            // are fixed here. A 1 January that falls on Friday to Sunday gets the number of the
            // previous year's last week, 52 or 53. Monday to Wednesday count as the Thursday of
            // their week, so a late-December Monday whose week belongs to the next year gets 1.
            if (datum.DayOfWeek >= DayOfWeek.Monday && datum.DayOfWeek <= DayOfWeek.Wednesday)
            {
                datum = datum.AddDays(3);
            }
            return System.Globalization.CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(
              datum,
              System.Globalization.CalendarWeekRule.FirstFourDayWeek,
              DayOfWeek.Monday);
        }

        /// <summary>
        /// Fügt einen string an den anderen an, ohne null-werte
        /// </summary>
        /// <param name="text"></param>
        /// <param name="append"></param>
        /// <param name="separator"></param>
        /// <returns></returns>
        public static string Append(string text, string append, string separator = "\r\n")
        {
            // null text counts as empty. The separator goes in only when both sides have text:
            // Append("a", "b") gives "a\r\nb", Append("", "b") gives "b", and an empty append
            // leaves the text unchanged.
            if (text == null)
                text = string.Empty;
            if (!string.IsNullOrEmpty(append))
            {
                if (!string.IsNullOrEmpty(text))
                    text += separator;
                text += append;
            }
            return text;
        }

        /// <summary>
        /// Liefert die linken Zeichen eines Strings, egal ob Text oder Länge leer sind
        /// </summary>
        /// <param name="text"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static string LeftStr(string text, int length)
        {
            // Null or empty text gives empty text. A length of 0 gives empty text, and text no
            // longer than length is returned whole.
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            else if (text.Length <= length)
                return text;
            else
                return text.Substring(0, length);
        }

        /// <summary>
        /// Prüft ein Objekt ob es von einem Nullabletyp ist
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="o"></param>
        /// <returns></returns>
        public static bool IsOfNullableType<T>(T o)
        {
            // Only the static type T is checked, not the value. An int? variable gives true, but
            // the same value passed as object gives false.
            return Nullable.GetUnderlyingType(typeof(T)) != null;
        }

        /// <summary>
        /// Konvertiert ein String-Dictionary in ein Object-Dictionary
        /// </summary>
        /// <param name="dict"></param>
        /// <returns></returns>
        public static Dictionary<string, object> ToObjDictionary(Dictionary<string, string> dict)
        {
            // A null dictionary gives an empty one, never null. The new dictionary uses the
            // default case-sensitive comparer, whatever comparer the source had.
            Dictionary<string, object> objDict = new Dictionary<string, object>();
            if (dict == null)
                return objDict;
            foreach (var pair in dict)
            {
                objDict.Add(pair.Key, pair.Value);
            }
            return objDict;
        }
    }
}
