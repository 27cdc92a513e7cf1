/*
 * Loads a generation configuration, either as inline XML text or from an XML file, and hands it
 * with optional header and position tables to a BelegGeneratorManager, which does the actual
 * generation. BelegeErzeugen builds the manager, resolves and parses the configuration, calls the
 * manager's Init and then its BelegeErzeugen, and copies the manager's result counters and lists
 * onto its own properties. Parse and load failures are reported through the shared
 * Context.ErrorMessage and a false return.
 */
using Sagede.Shared.RealTimeData.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml.Linq;

namespace LordeTix.Beleggenerator
{
    /// <summary>
    /// Runs generation for the mandant of the given Context; the Generierte* properties are only
    /// filled once BelegeErzeugen gets as far as the manager.
    /// </summary>
    public class BelegGenerator : ContextObject
    {
        public Dictionary<string, object> Variables { get; }

        public NamedParameters SageParameters { get; }

        public int GenerierteBelege { get; private set; }

        public List<int> GenerierteBelIDs { get; private set; }

        public List<string> GenerierteBelegnummern { get; private set; }

        public int? GenerierterBelegErfassungsart { get; private set; }

        public BelegGenerator(Context context,
            Dictionary<string, object> variables = null,
            NamedParameters sageParameters = null) : base(context)
        {
            this.Variables = variables;
            this.SageParameters = sageParameters;
        }

        public bool BelegeErzeugen(string config, DataTable tableKopf = null, DataTable tablePositionen = null)
        {
            TraceLog.LogVerbose("Belege erzeugen in Mandant {0} aus Config {1} TableKopf {2} TablePositionen {3}",
                this.Mandant.Id, config,
                tableKopf?.Rows.Count,
                tablePositionen?.Rows.Count);

            var m = new BelegGeneratorManager(base.Context, Variables, SageParameters);

            XDocument configDocument = null;
            // Text whose first non-blank character is '<' is treated as inline XML, and anything
            // else as a file path, e.g. ' <cfg/>' is parsed while 'cfg.xml' is loaded from disk.
            if (config.Trim().StartsWith("<"))
            {
                // Text that is not well-formed XML leaves configDocument null, with the parser's text as the error.
                try
                {
                    configDocument = XDocument.Parse(config);
                }
                catch (System.Xml.XmlException ex)
                {
                    Context.ErrorMessage = ex.Message;
                }
                if (configDocument == null)
                {
                    TraceLog.LogError("Üngülltiges XML " + config);
                    return false;
                }
            }
            else
            {
                // A relative path is resolved against the folder of the executing assembly, so
                // 'cfg.xml' becomes that folder plus cfg.xml, not a path relative to the process
                // working directory.
                if (!Path.IsPathRooted(config))
                {
                    config = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), config);
                }

                // A file that is missing or cannot be read leaves configDocument null, with the reason as the error.
                try
                {
                    configDocument = XDocument.Load(config);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Only I/O and access failures land here; a file that exists but holds
                    // malformed XML throws an XmlException that leaves this method.
                    Context.ErrorMessage = ex.Message;
                }
                if (configDocument == null)
                {
                    TraceLog.LogError("ConfigDatei '" + config + "' nicht gefunden!");
                    return false;
                }
            }

            // The second argument tells the manager whether a positions table was supplied; Init
            // must succeed before BelegeErzeugen is called, and a false result here leaves the
            // Generierte* properties unchanged.
            if (!m.Init(configDocument, tablePositionen != null))
            {
                return false;
            }

            var result = m.BelegeErzeugen(tableKopf, tablePositionen);

            // Results are copied whether or not generation succeeded, so a failed run still
            // exposes whatever counts and IDs the manager reports.
            GenerierteBelege = m.GenerierteBelege;
            GenerierteBelIDs = m.GenerierteBelIDs;
            GenerierteBelegnummern = m.GenerierteBelegnummern;
            GenerierterBelegErfassungsart = m.GenerierterBelegErfassungsart;

            if (result)
            {
                TraceLog.LogVerbose("Belege erzeugen in Mandant {0} erfolgreich", this.Mandant.Id);
            }
            else
            {
                TraceLog.LogVerbose("Belege erzeugen in Mandant {0} Fehler", this.Mandant.Id);
            }

            return result;
        }
    }
}
