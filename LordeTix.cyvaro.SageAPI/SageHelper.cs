/*
 * Finds Sage Office Line and Application Server installations in the 32-bit registry view, using
 * MyConstants.Sage_Version to build each key. The path methods report success through an out flag
 * and, on failure, return a German error text in place of the path.
 */
using System.Data;
using Microsoft.Win32;
using System.IO;
using Sagede.Shared.RealTimeData.Common;
namespace LordeTix.cyvaro.SageAPI
{
    public class SageHelper
    {
        public const string RegPathSage = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Sage";
        public const string RegPathApplicationServer = @"Application Server";
        public const string RegPathOfficeLine = @"Office Line";
        public const string RegCommand = "ASADMIN.exe";
        public const string RegCommandArgument = @"/command:i ""{0}""";

        public const string RootKey = "Root";


        /// <summary>
        /// Yields HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Sage\Application Server\9.0 with the
        /// current version constant.
        /// </summary>
        public static string ApplicationServerKey { get { return RegPathSage + @"\" + RegPathApplicationServer + @"\" + MyConstants.Sage_Version;  } }
        public static string OfficeLineKey { get { return RegPathSage + @"\" + RegPathOfficeLine + @"\" + MyConstants.Sage_Version; } }

        /// <summary>
        /// Registry.GetValue returns null when the key is missing, which the path methods treat
        /// like an empty value.
        /// </summary>
        public static string ApplicationServerDirectory { get { return (string)Registry.GetValue(ApplicationServerKey, RootKey, null); } }
        public static string OfficeLineDirectory { get { return (string)Registry.GetValue(OfficeLineKey, RootKey, null); } }


        /// <summary>
        /// Callers must check ok, because the return value is either a path or an error message.
        /// The folder one level above Root is returned, e.g. a Root of D:\Apps\Server gives
        /// D:\Apps, while a Root ending in a backslash gives Root itself.
        /// </summary>
        static public string GetApplicationServerPath(out bool ok)
        {
            ok = false;
            var path = ApplicationServerDirectory;
            if (string.IsNullOrEmpty(path))
            {
                return @"Application Server Pfad nicht gefunden";
            }

            if (!Directory.Exists(path))
            {
                return @"Application Server Verzeichnis """ + path + @""" nicht gefunden.";
            }
            path = Path.GetDirectoryName(path);
            ok = true;
            return path;
        }

        static public string GetOfficeLinePath(out bool ok)
        {
            ok = false;
            var path = OfficeLineDirectory;
            if (string.IsNullOrEmpty(path))
            {
                return @"OfficeLine Pfad nicht gefunden";
            }
            // The Shared subfolder is what must exist, not Root alone.
            path = Path.Combine(path, "Shared");
            if (!Directory.Exists(path))
            {
                return @"OfficeLine Verzeichnis """ + path + @""" nicht gefunden.";
            }
            ok = true;
            return path;
        }

        static private string _sageOrdner = "";

        /// <summary>
        /// liefert den Pfad der Sage Office Line 9.0 aus der Registry
        /// </summary>
        public static string SageOrdner
        {
            get
            {
                // An empty or missing registry value is not cached, so the registry is read again
                // on each access until a value is found.
                if (string.IsNullOrEmpty(_sageOrdner))
                {
                    _sageOrdner = OfficeLineDirectory;
                }

                return _sageOrdner;
            }
        }




   }
}
