using Sagede.OfficeLine.Wawi.BelegEngine;
using Sagede.Shared.RealTimeData.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace LordeTix.Beleggenerator
{
    /// <summary>
    /// Hilfsklasse zum Ersetzen von Platzhaltern in einem String durch class.name darstellungen
    /// </summary>
    internal class ReplaceHelper
    {
        /// <summary>
        /// Teil des Regex für einen Beleg-Platzhalter
        /// </summary>
        private const string _Beleg_Prefix = "Beleg";

        /// <summary>
        /// Teil des Regex für einen Positions-Platzhalter
        /// </summary>
        private const string _Position_Prefix = "Position";

        /// <summary>
        /// Teil des Regex für einen Beleg-Tabellen-Platzhalter
        /// </summary>
        private const string _BelegTabelle_Prefix = "BelegeTabelle";

        /// <summary>
        /// Teil des Regex für einen Positions-Tabellen-Platzhalter
        /// </summary>
        private const string _PositionTabelle_Prefix = "PositionenTabelle";

        /// <summary>
        /// Teil des Regex für einen Parameter-Platzhalter
        /// </summary>
        private const string _Parameter_Prefix = "Parameter";

        private const string _Variable_Prefix = "Variable";

        private static Regex _belegMatcher = new Regex(@"\$\{" + _Beleg_Prefix + @"\.([^\}]+)\}");
        private static Regex _belegTabelleMatcher = new Regex(@"\$\{" + _BelegTabelle_Prefix + @"\.([^\}]+)\}");
        private static Regex _positionMatcher = new Regex(@"\$\{" + _Position_Prefix + @"\.([^\}]+)\}");
        private static Regex _positionTabelleMatcher = new Regex(@"\$\{" + _PositionTabelle_Prefix + @"\.([^\}]+)\}");
        private static Regex _parameterMatcher = new Regex(@"\$\{" + _Parameter_Prefix + @"\.([^\}]+)\}");
        private static Regex _variableMatcher = new Regex(@"\$\{" + _Variable_Prefix + @"\.([^\}]+)\}");

        private static Regex _belegMatcher2 = new Regex(@"\{@" + _Beleg_Prefix + @"\.([^\}]+)\}");
        private static Regex _belegTabelleMatcher2 = new Regex(@"\{@" + _BelegTabelle_Prefix + @"\.([^\}]+)\}");
        private static Regex _positionMatcher2 = new Regex(@"\{@" + _Position_Prefix + @"\.([^\}]+)\}");
        private static Regex _positionTabelleMatcher2 = new Regex(@"\{@" + _PositionTabelle_Prefix + @"\.([^\}]+)\}");
        private static Regex _parameterMatcher2 = new Regex(@"\{@" + _Parameter_Prefix + @"\.([^\}]+)\}");
        private static Regex _variableMatcher2 = new Regex(@"\{@" + _Variable_Prefix + @"\.([^\}]+)\}");

        /// <summary>
        /// Ersetzt einen Core-Platzhalter in einem String mit seinen individuellen Werten
        /// </summary>
        /// <param name="text"></param>
        /// <param name="sourceObj"></param>
        /// <param name="matcher"></param>
        /// <param name="prefix"></param>
        /// <returns></returns>
        private static string ReplacePlatzhalter(string text, Object sourceObj, Regex matcher, string prefix, int syntax)
        {
            // Null or empty text always comes back as empty text, so null turns into "".
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            if (sourceObj == null)
                return text;

            // This substring check comes first, so texts without this prefix skip the regex.
            if (syntax == 1 && !text.Contains("${" + prefix + ".")
                || syntax == 2 && !text.Contains("{@" + prefix + "."))
                return text;

            string value = text;
            // Matches are read from the untouched copy while text is being changed. Replace swaps
            // every occurrence, so a placeholder used twice is handled at its first match, and
            // later matches find nothing left to replace.
            foreach (Match match in matcher.Matches(value))
            {
                string attributeName = match.Groups[1].Value;

                // Property names are matched without regard to case, so "${Beleg.name}" finds a
                // property Name. An unknown name leaves the placeholder in the text; a null value
                // becomes empty text.
                PropertyInfo property = sourceObj.GetType().GetProperties().FirstOrDefault(p => p.Name.ToLower() == attributeName.ToLower());
                if (property != null)
                    text = text.Replace(match.Value, Converter.AsString(property.GetValue(sourceObj)));
            }

            return text;
        }

        /// <summary>
        /// Ersetzt einen Beleg-Platzhalter in einem String mit seinen individuellen Werten
        /// </summary>
        /// <param name="text"></param>
        /// <param name="beleg"></param>
        /// <returns></returns>
        public static string ReplaceBelegPlatzhalter(string text, Beleg beleg)
        {
            // The two syntaxes are applied in turn, so a value inserted by the first pass that
            // itself looks like a "{@Beleg.Name}" placeholder is resolved by the second.
            text = ReplacePlatzhalter(text, beleg, _belegMatcher, _Beleg_Prefix, 1);
            text = ReplacePlatzhalter(text, beleg, _belegMatcher2, _Beleg_Prefix, 2);
            return text;
        }

        /// <summary>
        /// Ersetzt einen Positions-Platzhalter in einem String mit seinen individuellen Werten
        /// </summary>
        /// <param name="text"></param>
        /// <param name="position"></param>
        /// <returns></returns>
        public static string ReplacePositionPlatzhalter(string text, BelegPosition position)
        {
            text = ReplacePlatzhalter(text, position, _positionMatcher, _Position_Prefix, 1);
            text = ReplacePlatzhalter(text, position, _positionMatcher2, _Position_Prefix, 2);
            return text;
        }

        /// <summary>
        /// Ersetzt Beleg- und Positions-Platzhalter in einem String mit seinen individuellen Werten
        /// </summary>
        /// <param name="text"></param>
        /// <param name="beleg"></param>
        /// <param name="position"></param>
        /// <returns></returns>
        public static string ReplacePlatzhalter(string text, Beleg beleg, BelegPosition position = null)
        {
            text = ReplaceBelegPlatzhalter(text, beleg);
            // Without a position, position placeholders stay in the text untouched.
            if (position != null)
                text = ReplacePositionPlatzhalter(text, position);
            return text;
        }

        /// <summary>
        /// Ersetzt einen BelegTabelle- bzw PositionenTabelle Platzhalter in einem String mit seinen individuellen Werten
        /// </summary>
        /// <param name="text"></param>
        /// <param name="sourceObj"></param>
        /// <param name="matcher"></param>
        /// <param name="prefix"></param>
        /// <returns></returns>
        private static string ReplacePlatzhalter(string text, BelegRow sourceObj, bool belege, Regex matcher, string prefix, int syntax)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            if (sourceObj == null)
                return text;

            if (syntax == 1 && !text.Contains("${" + prefix + ".")
                || syntax == 2 && !text.Contains("{@" + prefix + "."))
                return text;

            string value = text;
            foreach (Match match in matcher.Matches(value))
            {
                string columnName = match.Groups[1].Value;
                // Unlike the reflection version, every match is replaced here, and a null or
                // DBNull value from the row becomes empty text.
                text = text.Replace(match.Value, Converter.AsString(sourceObj.GetValueTable(columnName, belege)));
            }

            return text;
        }

        /// <summary>
        /// Ersetzt einen BelegTabelle- Platzhalter in einem String mit seinen individuellen Werten
        /// </summary>
        /// <param name="text"></param>
        /// <param name="beleg"></param>
        /// <returns></returns>
        public static string ReplaceBelegPlatzhalter(string text, BelegRow beleg)
        {
            text = ReplacePlatzhalter(text, beleg, true, _belegTabelleMatcher, _BelegTabelle_Prefix, 1);
            text = ReplacePlatzhalter(text, beleg, true, _belegTabelleMatcher2, _BelegTabelle_Prefix, 2);
            return text;
        }

        /// <summary>
        /// Ersetzt einen PositionenTabelle- Platzhalter in einem String mit seinen individuellen Werten
        /// </summary>
        /// <param name="text"></param>
        /// <param name="position"></param>
        /// <returns></returns>
        public static string ReplacePositionPlatzhalter(string text, BelegRow position)
        {
            text = ReplacePlatzhalter(text, position, false, _positionTabelleMatcher, _PositionTabelle_Prefix, 1);
            text = ReplacePlatzhalter(text, position, false, _positionTabelleMatcher2, _PositionTabelle_Prefix, 2);
            return text;
        }

        /// <summary>
        /// Ersetzt einen Core-Platzhalter in einem String mit seinen individuellen Werten
        /// </summary>
        /// <param name="text"></param>
        /// <param name="sourceObj"></param>
        /// <param name="matcher"></param>
        /// <param name="prefix"></param>
        /// <returns></returns>
        private static string ReplacePlatzhalter(string text, Dictionary<string, object> variables, NamedParameters parameters, Regex matcher, string prefix, int syntax)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            // The text is left unchanged only when both sources are missing; either one alone is
            // enough to search.
            if (parameters == null && variables == null)
                return text;

            if (syntax == 1 && !text.Contains("${" + prefix + ".")
                || syntax == 2 && !text.Contains("{@" + prefix + "."))
                return text;

            string value = text;
            foreach (Match match in matcher.Matches(value))
            {
                string attributeName = match.Groups[1].Value;
                bool replaced = false;

                // Parameters take precedence over variables. A name found in both gets the
                // parameter value, whichever prefix the placeholder used.
                if (!replaced && parameters != null)
                {
                    NamedParameter parameter = parameters.FirstOrDefault(p => p.Name.ToLower().Equals(attributeName.ToLower()));
                    if (parameter != null)
                    {
                        string paramValue;
                        if (parameter.IsValueList)  // Da das Semikolon als Seperator der Werteliste verwendet wird, ersetzen wir die Seperatoren durch Komma
                            paramValue = parameter.Value?.Replace(';', ',');
                        else
                            paramValue = Converter.AsString(parameter.Value);
                        // A value list whose value is null removes the placeholder, since Replace
                        // treats a null replacement as empty.
                        text = text.Replace(match.Value, paramValue);
                        replaced = true;

                    }
                }

                if (!replaced && variables != null)
                {
                    // When nothing matches, FirstOrDefault on a KeyValuePair gives a default pair
                    // whose Key is null, which is what the check below tests. Names are matched
                    // without regard to case, and the first hit wins.
                    KeyValuePair<string, object> variable = variables.FirstOrDefault(v => v.Key.ToLower().Equals(attributeName.ToLower()));
                    if (variable.Key != null)
                    {
                        string variableValue = Converter.AsString(variable.Value);
                        text = text.Replace(match.Value, variableValue);
                        replaced = true;
                    }
                }

            }

            return text;
        }

        /// <summary>
        /// Ersetzt einen Parameter-Platzhalter in einem String mit seinen individuellen Werten
        /// </summary>
        /// <param name="text"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static string ReplaceParameterPlatzhalter(string text, Dictionary<string, object> variables, NamedParameters parameters)
        {
            // Control markers are resolved first, so markers written in the text work, but markers
            // inside inserted parameter or variable values stay literal. The Variable passes run
            // after the Parameter passes, so a parameter value that contains a "${Variable.Name}"
            // placeholder is filled in too.
            text = ReplaceSteuerzeichen(text);
            text = ReplacePlatzhalter(text, variables, parameters, _parameterMatcher, _Parameter_Prefix, 1);
            text = ReplacePlatzhalter(text, variables, parameters, _parameterMatcher2, _Parameter_Prefix, 2);
            text = ReplacePlatzhalter(text, variables, parameters, _variableMatcher, _Variable_Prefix, 1);
            text = ReplacePlatzhalter(text, variables, parameters, _variableMatcher2, _Variable_Prefix, 2);
            return text;
        }

        /// <summary>
        /// Ersetzt Zeichenketten in [*X],wobei X für z.B für Tab: T steht
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string ReplaceSteuerzeichen(string text)
        {
            // Null or empty text is returned as it came, so null stays null here.
            if (string.IsNullOrEmpty(text)) return text;

            // Only markers with lowercase letters are replaced, so "[*T]" stays as it is. For
            // example, "a[*t]b" becomes "a", a tab, then "b".
            text = text.Replace("[*t]", "\t");
            text = text.Replace("[*n]", Environment.NewLine);
            text = text.Replace("[*q]", "\"");
            text = text.Replace("[*g]", ">");
            text = text.Replace("[*l]", "<");
            text = text.Replace("[*a]", "&");

            return text;
        }
    }
}
