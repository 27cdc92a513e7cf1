/*
 * Holds the fixed names the plug-in shares: the Office Line version used in registry paths, the
 * embedded-resource prefix, macro and API function names, and image and upload limits.
 */
using System.Collections.Generic;

namespace LordeTix.cyvaro.SageAPI
{
    class MyConstants
    {
        // Versionscheck
        public const string Sage_Version = "9.0";

        // Ressources
        public const string Resource_File_TemplatePath = "LordeTix.cyvaro.SageAPI.Resources";
        /// <summary>
        /// Resource names get Resource_File_TemplatePath plus "." prefixed, so this resolves to
        /// "LordeTix.cyvaro.SageAPI.Resources.maxsize.jpg".
        /// </summary>
        public const string Resource_File_ErrorUpload = @"maxsize.jpg";

        //Plugin
        public const string PluginName = "Plugin";

        // Macros, SQL-Commands 
        public const string Macro_Update = @"SageAPI.Update";
        public const string Macro_Insert = @"SageAPI.Insert";
        public const string Macro_Preisermittlung = @"SageAPIFunction.Preisermittlung";
        public const string Macro_Belegdruck = @"SageAPIFunction.Belegdruck";

        /// <summary>
        /// Refers to constants declared further down; this works because const values are compiled
        /// in and need no initialization order.
        /// </summary>
        public static readonly HashSet<string> SageAPI_Functions_Execute = new HashSet<string>(new[] { Macro_Insert, Macro_Update, Macro_Preisermittlung, Macro_Belegdruck, SageAPI_Function_Beleggenerierung, SageAPI_Function_Druck });

        // paretns für JSON
        public const string SageAPI_AuthToken = @"AuthToken";

        /// <summary>
        /// These carry the same strings as the Macro_ constants, so comparing a function name
        /// against either gives the same result.
        /// </summary>
        public const string SageAPI_Function_Insert = @"SageAPI.Insert";
        public const string SageAPI_Function_Update = @"SageAPI.Update";
        public const string SageAPI_Function_Preisermittlung = @"SageAPIFunction.Preisermittlung";
        public const string SageAPI_Function_Beleggenerierung = @"SageAPIFunction.Beleggenerierung";
        public const string SageAPI_Function_Belegdruck = @"SageAPIFunction.Belegdruck";
        public const string SageAPI_Function_Druck = @"SageAPIFunction.Druck";

        public const string Batchpad_Function_Beleggenerator = @"LordeTix.Beleggenerator";
        public static readonly HashSet<string> Batchpad_Functions_Execute = new HashSet<string>(new[] { Batchpad_Function_Beleggenerator });

        public const int File_Upload_Max_MB = 6;

       /// <summary>
       /// Default width and height for ImageHelper.GetImageThumbNail; the resize stretches to
       /// exactly this box.
       /// </summary>
       public const int Image_ThumbnailWidth = 80;
       public const int Image_ThumbnailHeight = 80;



    }
}
