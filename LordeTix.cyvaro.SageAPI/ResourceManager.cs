/*
 * Reads text and binary resources embedded in this assembly under the Resource_File_TemplatePath
 * prefix and caches each by its key for the lifetime of the object. Each Get method loads a key on
 * first request and returns the cached value afterwards. Dispose drops both caches, after which
 * further Get calls fail with a NullReferenceException.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace LordeTix.cyvaro.SageAPI
{
    class ResourceManager : ContextObject, IDisposable
    {

        private   Dictionary<string, string> _resourcesText;
        private   Dictionary<string, byte[]> _resourcesBinary;



        public ResourceManager(Context context) : base(context)
        {
            _resourcesText = new Dictionary<string, string>();
            _resourcesBinary = new Dictionary<string, byte[]>();
        }



        /// <summary>
        /// A failed load throws before Add, so nothing is cached and the next call tries again.
        /// </summary>
        public string GetTextResource(string key)
        {
            if (!_resourcesText.ContainsKey(key))
            {
                _resourcesText.Add(key, GetTemplateFile(key));
            }
            return _resourcesText[key];
        }

        public byte[] GetBinaryResource(string key)
        {
            if (!_resourcesBinary.ContainsKey(key))
            {
                _resourcesBinary.Add(key, GetTemplateBinary(key));
            }
            return _resourcesBinary[key];
        }


        /// <summary>
        /// A name with no matching resource makes GetManifestResourceStream return null, and the
        /// StreamReader constructor then throws ArgumentNullException. Without a byte order mark,
        /// the text is decoded with Encoding.Default, the ANSI code page on .NET Framework.
        /// </summary>
        private string GetTemplateFile(string file)
        {
            TraceLog.LogVerbose("Get template file '" + file + "'");

            string result = string.Empty;
            var myAssembly = Assembly.GetExecutingAssembly();
            var resourceFile = MyConstants.Resource_File_TemplatePath + @"." + file;
            using (var stream = myAssembly.GetManifestResourceStream(resourceFile))
            using (var reader = new System.IO.StreamReader(stream, Encoding.Default))
            {
                result = reader.ReadToEnd();
            }
            return result;
        }

        private byte[] GetTemplateBinary(string file)
        {
            TraceLog.LogVerbose("Get template binary '" + file + "'");

            var myAssembly = Assembly.GetExecutingAssembly();
            // Builds the same prefixed name as GetTemplateFile, so text and binary lookups share
            // one naming scheme.
            var resourceFile = MyConstants.Resource_File_TemplatePath + @"." + file;
            using (System.IO.Stream stream = myAssembly.GetManifestResourceStream(resourceFile))
            {
                return StreamHelper.ReadAllBytes(stream);
            }
        }


        #region IDisposable Support
        private bool _disposedValue = false;

        /// <summary>
        /// Runs once; the flag makes repeated calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!_disposedValue)
            {
                if (_resourcesText != null)
                {
                    _resourcesText.Clear();
                    _resourcesText = null;
                }
                if (_resourcesBinary != null)
                {
                    _resourcesBinary.Clear();
                    _resourcesBinary = null;
                }
                _disposedValue = true;
            }
        }

            #endregion
        }

    }
