/*
 * Loads plug-in assemblies by name, creates their entry type and runs them, keeping each created
 * plug-in in a name-keyed cache for later calls. ExecutePlugin checks the cache first and
 * otherwise goes through LoadPlugin, which builds the DLL name, and GetAssembly, which resolves
 * the path against this assembly's folder. The object also holds an AppDomain: the current one
 * when no domain name is given, as for the shared Instance, or a newly created one that
 * UnloadPlugins can unload. UnloadPlugins empties the cache and, unless told otherwise, starts a
 * fresh cache and domain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Sagede.OfficeLine.Engine;

namespace LordeTix.cyvaro.SageAPI
{
    class PluginDomain : MarshalByRefObject , IDisposable
    {
        private Dictionary<string, ISageAPIServerPlugin> _plugins;
        private string _pluginDomain;
        private AppDomain _appDomain;
        private string _appDir;

        /// <summary>
        /// Backing field of Instance, created on first access.
        /// </summary>
        static private PluginDomain _singleInstance;

        /// <summary>
        /// An empty name means no separate AppDomain is created.
        /// </summary>
        public PluginDomain(string sPluginDomain = "")
        {
            _pluginDomain = sPluginDomain;
            _plugins = new Dictionary<string, ISageAPIServerPlugin>();
            InitAppDomain();
            string filePath = Assembly.GetExecutingAssembly().Location;
            _appDir = Path.GetDirectoryName(filePath);
        }

        private void InitAppDomain()
        {
            if (string.IsNullOrEmpty(_pluginDomain))
            {
                _appDomain = AppDomain.CurrentDomain;
            }
            else
            {
                _appDomain = AppDomain.CreateDomain(this._pluginDomain);
            }
        }

        public Assembly GetAssembly(string assemblyPath)
        {
            try
            {
                TraceLog.LogVerbose("Lade Erweiterung " + assemblyPath);
                // A relative path is first tried against the current directory; only if no file
                // exists there is it taken relative to the folder holding this assembly.
                if (!Path.IsPathRooted(assemblyPath) && !File.Exists(Path.GetFullPath(assemblyPath)))
                {
                    assemblyPath = Path.Combine(_appDir, assemblyPath);
                }
                TraceLog.LogVerbose("Erweiterungpfad " + assemblyPath);

                return Assembly.LoadFrom(assemblyPath);
            }
            catch (Exception ex)
            {
                TraceLog.LogException(ex);
                return null;
            }
        }

        public ISageAPIServerPlugin LoadPlugin(string service)
        {
            try
            {
                string assemblyPath = service;
                // The check ignores case, and the extension is appended when missing, e.g. service
                // "Reports" becomes "Reports.dll".
                if (!assemblyPath.ToLower().EndsWith(".dll"))
                {
                    assemblyPath += ".dll";
                }

                ISageAPIServerPlugin plugin = null;
                Assembly assembly = GetAssembly(assemblyPath);
                if (assembly != null)
                {
                    try
                    {
                        // The entry type must be named after the assembly's simple name plus
                        // ".Plugin", e.g. "Reports.Plugin" in Reports.dll, and must implement
                        // ISageAPIServerPlugin; if GetType finds nothing, IsAssignableFrom gets
                        // null, returns false, and plugin stays null.
                        Type t = assembly.GetType(assembly.GetName().Name + "." + MyConstants.PluginName);
                        if (typeof(ISageAPIServerPlugin).IsAssignableFrom(t))
                        {
                            plugin = (ISageAPIServerPlugin)Activator.CreateInstance(t);
                        }
                    }
                    catch
                    {
                        // Errors while creating the instance are swallowed, so the caller just
                        // sees null.
                        plugin = null;
                    }
                }
                if (plugin != null)
                {
                    TraceLog.LogVerbose("Die Erweiterung " + service + " wurde geladen.");
                }
                else
                {
                    TraceLog.LogVerbose("Die Erweiterung " + service + " wurde nicht geladen!");
                }
                return plugin;
            }
            catch (Exception ex)
            {
                TraceLog.LogException(ex);
                return null;
            }
        }

        public void UnloadPlugins(bool reinit = true)
        {
            try
            {
                // Only a domain created for a given name is unloaded; the current domain is never
                // unloaded here.
                if (_appDomain!=null && !string.IsNullOrEmpty(_pluginDomain))
                {
                    AppDomain.Unload(_appDomain);
                }
                if (_plugins!=null)
                {
                    _plugins.Clear();
                    _plugins = null;
                }
                // Without reinit, _plugins stays null, so a later ExecutePlugin call throws inside
                // its try and returns false.
                if (reinit)
                {
                    _plugins = new Dictionary<string, ISageAPIServerPlugin>();
                    InitAppDomain();
                }
            }
            catch (Exception ex)
            {
                TraceLog.LogException(ex);
            }
        }

        public bool ExecutePlugin(Mandant mandant, string pluginName, string functionName, string parameter, Dictionary<string, string> variablen, ref string result, ref string message)
        {
            try
            {
                if (!string.IsNullOrEmpty(pluginName))
                {
                    ISageAPIServerPlugin plugin = null;
                    // Only created plug-ins are cached, so a name that failed to load is tried
                    // again on every call.
                    if (_plugins.ContainsKey(pluginName))
                    {
                        plugin = _plugins[pluginName];
                    }
                    else
                    {
                        plugin = LoadPlugin(pluginName);
                        if (plugin != null)
                        {
                            _plugins.Add(pluginName, plugin);
                        }
                    }
                    if (plugin != null)
                    {
                        // Result and message come back from the plug-in through the ref
                        // parameters; the returned bool is the plug-in's own success flag.
                        return plugin.Excute(mandant, functionName, parameter, variablen, ref result, ref message);
                    }
                    else
                    {
                        if (!_plugins.ContainsKey(pluginName))
                        {
                            TraceLog.LogError("Plugin " + pluginName + " nicht gefunden!");
                        }
                        return false;
                    }
                }
                // An empty plug-in name returns false without logging.
                return false;
            }
            catch (Exception ex)
            {
                TraceLog.LogException(ex);
                return false;
            }
        }
        #region IDisposable Support

        /// <summary>
        /// Lazily creates one instance with no separate domain; nothing here disposes it.
        /// </summary>
        public static PluginDomain Instance
            {
               get
               {
                  if (_singleInstance == null)
                  {
                     _singleInstance = new PluginDomain();
                  }
                  return _singleInstance;
               }
            }

        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {

                   // Dispose unloads without reinitializing, which leaves the object without a
                   // cache.
                   UnloadPlugins(false);
                }

                disposedValue = true;
            }
        }

        void IDisposable.Dispose()
        {
            Dispose(true);
        }
        #endregion
    }



}
