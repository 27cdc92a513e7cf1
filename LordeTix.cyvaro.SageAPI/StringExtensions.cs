using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LordeTix.cyvaro.SageAPI
{
    /// <summary>
    /// Sage String Extensions
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Encode string to Base64 string 
        /// </summary>
        /// <param name="str">The string to modify.</param>
        /// <returns>String encoded to Base64.</returns>
        public static string Base64Encode(this string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return string.Empty;
            }
            // Encoding.Default on .NET Framework is the machine's ANSI code page, so characters
            // outside that code page are lost, and text decoded on a machine with a different code
            // page can come out wrong.
            return Convert.ToBase64String(Encoding.Default.GetBytes(str));
        }

        /// <summary>
        /// Decode string from a Base64 string. 
        /// </summary>
        /// <param name="str">The string to modify.</param>
        /// <returns>String decoded from Base64.</returns>
        public static string Base64Decode(this string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return string.Empty;
            }
            // This must use the same encoding as Base64Encode to round-trip. Input that is not
            // valid Base64 makes Convert.FromBase64String throw FormatException.
            return Encoding.Default.GetString(Convert.FromBase64String(str));
        }

        /// <summary>
        /// Encode string to Base64 string surviving URL parth escape without breaking Windows URI enconding rules.
        /// </summary>
        /// <param name="str">The string to modify.</param>
        /// <returns>String encoded to Base64 string surviving URL parth escape without breaking Windows URI enconding rules.</returns>
        /// <remarks>Actual behaviour: Removes slash(/) and plus(+) characters and replaces them with underscore(_) and minus(-).</remarks>
        public static string Base64EncodeEscapeURI(this string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return string.Empty;
            }
            return Base64EscapeForURI(Base64Encode(str));
        }

        /// <summary>
        /// Escape Base64 encoded string from removing URL path escaping signs without breaking Windows URI enconding rules.
        /// </summary>
        /// <param name="str">The string to modify.</param>
        /// <returns>Escaped string.</returns>
        /// <remarks>Actual behaviour: Removes slash(/) and plus(+) characters and replaces them with underscore(_) and minus(-).</remarks>
        public static string Base64EscapeForURI(this string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return string.Empty;
            }
            // The Base64 alphabet never contains '_' or '-', so this swap can be reversed without
            // loss. For example, "a+/b==" becomes "a-_b==". The '=' padding is left unchanged.
            return str.Replace('/', '_').Replace('+', '-');
        }

        /// <summary>
        /// Decode Base64 encoded string surviving URL parth escape without breaking Windows URI enconding rules.
        /// </summary>
        /// <param name="str">The string to modify.</param>
        /// <returns>Decoded string surviving URL parth escape without breaking Windows URI enconding rules.</returns>
        /// <remarks>Actual behaviour: Inserts slash(/) and plus(+) characters instead of underscore(_) and minus(-) before decoding.</remarks>
        public static string Base64DecodeEscapeURI(this string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return string.Empty;
            }
            return Base64Decode(Base64DeEscapeFromURI(str));
        }

        /// <summary>
        /// Deescape string which was encoded to Base64 string surviving URL parth escape with removed signs for URL path escaping.
        /// </summary>
        /// <param name="str">The string to modify.</param>
        /// <returns>Escaped Base64 encoded string.</returns>
        /// <remarks>Actual behaviour: Inserts slash(/) and plus(+) characters instead of underscore(_) and minus(-).</remarks>
        public static string Base64DeEscapeFromURI(this string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return string.Empty;
            }
            // This must stay the exact inverse of Base64EscapeForURI. Any '-' or '_' in the input
            // is turned into a Base64 character, even if it was not produced by the escape.
            return str.Replace('_', '/').Replace('-', '+');
        }
        
        /// <summary>
        /// Splits string with specified separator and returns array of parts.
        /// </summary>
        /// <param name="str">The string to modify.</param>
        /// <param name="separator">Separator used for splitting.</param>
        /// <param name="removeEmptyEntries">Remove empty entries when splitting.</param>
        /// <returns>Array of splitted parts of string.</returns>
        public static string[] Split(this string str, string separator, bool removeEmptyEntries = false)
        {
            if (separator == null)
            {
                // The exception carries no parameter name.
                throw new ArgumentNullException();
            }
            str = StaticConvert.AsString(str);
            // With RemoveEmptyEntries, adjacent separators give no empty parts. For example,
            // "a,,b" split on "," gives "a" and "b" instead of "a", "" and "b".
            return str.Split(new string[] { separator }, removeEmptyEntries ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None);
        }

        /// <summary>
        /// Compares if 2 strings are equal (ignoring case sensitivity)
        /// </summary>
        /// <param name="a">String A.</param>
        /// <param name="b">String B.</param>
        /// <returns>Are strings equal?</returns>
        public static bool EqualsIgnoreCase(this string a, string b)
        {
            // Comparison is ordinal. Two nulls are equal, but null and the empty string are not.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// StartsWith method with disabled case sensitivity.
        /// </summary>
        /// <param name="a">The string to modify.</param>
        /// <param name="b">The string it should start with.</param>
        /// <returns>Is prefixed by?</returns>
        public static bool StartsWithIgnoreCase(this string a, string b)
        {
            if (b == null)
            {
                return false;
            }
            // ToLower uses the current culture, so results can vary by machine locale. A null a
            // throws NullReferenceException, while an empty b always matches.
            return a.ToLower().StartsWith(b.ToLower());
        }
        
        /// <summary>
        /// Contains method with disabled case sensitivity.
        /// </summary>
        /// <param name="a">The string to modify.</param>
        /// <param name="b">The string it should contain.</param>
        /// <returns>Does contain?</returns>
        public static bool ContainsIgnoreCase(this string a, string b)
        {
            if (b == null)
            {
                return false;
            }
            // A null a throws here. An empty b is always contained.
            return a.ToLower().Contains(b.ToLower());
        }

        /// <summary>
        /// Appends text to end of string and appends string in middle if needed.
        /// </summary>
        /// <param name="str">The string to modify.</param>
        /// <param name="append">The text to insert.</param>
        /// <param name="separator">Separator used if string is not empty.</param>
        /// <returns>Appended string.</returns>
        public static string Append(this string str, string append, string separator = ",")
        {
            if (string.IsNullOrEmpty(str))
            {
                // If str is null or empty, no separator is added, so the first item starts the
                // list without a leading separator.
                return StaticConvert.AsString(append);
            }
            if (string.IsNullOrEmpty(append))
            {
                return StaticConvert.AsString(str);
            }
            // The separator goes in only when both sides are non-empty. For example,
            // "a".Append("b") gives "a,b".
            return str + separator + append;
        }

        /// <summary>
        /// Appends text to end of string in a new line.
        /// </summary>
        /// <param name="str">The string to modify.</param>
        /// <param name="append">The text to insert.</param>
        /// <returns>Appended string.</returns>
        public static string AppendLine(this string str, string append)
        {
            return str.Append(append, Environment.NewLine);
        }

        /// <summary>
        /// Escapes occurences of search string and replaces them with escape string.
        /// </summary>
        /// <param name="str">The string to modify.</param>
        /// <param name="search">String to search for. Not allowed to be empty or null..</param>
        /// <param name="escape">Escape string. If empty or null search string will be doubled.</param>
        /// <returns>Escaped string.</returns>
        public static string Escape(this string str, string search, string escape = null)
        {
            if (string.IsNullOrEmpty(search))
            {
                // An empty search would make Replace throw, so str is returned unchanged instead.
                return str;
            }
            if (string.IsNullOrEmpty(escape))
            {
                // The default escape doubles the search text. For example, Escape("O'Neil", "'")
                // gives "O''Neil".
                escape = search + search;
            }
            return str.Replace(search, escape);
        }

        /// <summary>
        /// Creating CSV string from enumeration of strings. Able to add separators off course.
        /// </summary>
        /// <param name="strings">String enumeration to convert to CSV.</param>
        /// <param name="separator">Sign to separate each string.</param>
        /// <param name="bracketOpen">Sign to put before string (optional).</param>
        /// <param name="bracketClose">Sign to put behind string (optional, bracketOpen used if not specified).</param>
        /// <param name="skipEmpty">Skip empty strings?</param>
        /// <returns>CSV string.</returns>
        public static string MakeCSV(this IEnumerable<string> strings, string separator = ",", string bracketOpen = null, string bracketClose = null, bool skipEmpty = false)
        {
            if (strings == null)
            {
                return string.Empty;
            }
            StringBuilder b = new StringBuilder();
            bool first = true;
            foreach (string s in strings)
            {
                if (skipEmpty && string.IsNullOrEmpty(s))
                {
                    continue;
                }
                if (!first)
                {
                    b.Append(separator);
                }
                first = false;
                // bracketClose falls back to bracketOpen only when it is null. An explicitly empty
                // bracketClose means no closing bracket is written.
                if (bracketOpen != null && bracketClose == null)
                {
                    bracketClose = bracketOpen;
                }
                // For example, items "a" and "b" with bracketOpen "'" give "'a','b'".
                if (!string.IsNullOrEmpty(bracketOpen))
                {
                    b.Append(bracketOpen);
                }
                b.Append(s);
                if (!string.IsNullOrEmpty(bracketClose))
                {
                    b.Append(bracketClose);
                }
            }
            return b.ToString();
        }

        /// <summary>
        /// Returns left part of string.
        /// </summary>
        /// <param name="str">The string to modify.</param>
        /// <param name="length">Length of left part to return.</param>
        /// <returns>Left part of string.</returns>
        public static string Left(this string str, int length)
        {
            return StaticConvert.LeftStr(str, length);
        }

        /// <summary>
        /// Returns right part of string.
        /// </summary>
        /// <param name="str">The string to modify.</param>
        /// <param name="length">Length of right part to return.</param>
        /// <returns>Right part of string.</returns>
        public static string Right(this string str, int length)
        {
            return StaticConvert.RightStr(str, length);
        }

        /// <summary>
        /// Format a number as string. Taking care of EU/US country number format stuff.
        /// </summary>
        /// <param name="value">Value to format.</param>
        /// <param name="digit">Count of digits to put behind seperator sign.</param>
        /// <returns>Number as a string.</returns>
        public static string FormatNumber(Object value, int digit)
        {
            // The doubled braces write literal braces, so digit 2 builds "{0:F2}", and 3.14159
            // formats as "3.14". The decimal sign follows the current culture, so some cultures
            // give "3,14".
            return String.Format(String.Format("{{0:F{0}}}", digit), value);
        }


    }
}
