/*
 * Runs the document generator for a batch job, in the same way as the server plugin variant.
 * Options here come from job arguments, and the inline configuration from the job's Config. The
 * job's attached data tables are also passed in: the first as main data, the second as detail
 * data. Further tables are not used. A generator context bound to the mandant lives for the
 * duration of the call and is disposed on every path. The result is returned as the same tuple
 * shape used by the print logic in BatchpadFunctionManager.
 */
using Sagede.OfficeLine.Engine;
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml.XPath;

namespace LordeTix.cyvaro.SageAPI
{
    public class BeleggeneratorBatchpadFunction
    {
        BatchpadPluginItem Item { get; }
        Mandant Mandant { get; }
        public BeleggeneratorBatchpadFunction(Mandant mandant, BatchpadPluginItem item)
        {
            Mandant = mandant;
            Item = item;
        }

        public (bool Success, int Belege, List<int>? BelIDs, List<string>? Belegnummern, int? BelTyp) BelegGenerieren(ref string message)
        {
            TraceLog.LogVerbose("Execute BeleggeneratorAPIFunction Mandant {0}", Mandant.Id);
            using (var context = new LordeTix.Beleggenerator.Context())
            {
                // The variables come from the job's JSON; false is passed through to
                // GetVariablenFromJSON unchanged.
                var variablen = Item.GetVariablenFromJSON(false);
                var useSageConnection = Item.GetArgsBoolean("UseSageConnenction", false);
                TraceLog.LogVerbose("Execute UseSageConnenction {0}", useSageConnection);
                context.Init(Mandant, useSageConnection);
                var configfile = Item.GetArgsString("ConfigFile");
                TraceLog.LogVerbose("Execute ConfigFile '{0}'", configfile);
                string configxml = Item.Config.AsString();
                TraceLog.LogVerbose("Execute Config-XML Länge {0}", configxml.Length);
                if (string.IsNullOrEmpty(configfile) && string.IsNullOrEmpty(configxml))
                {
                    throw new ArgumentNullException("Missing Config");
                }
                var beleggenerator = new LordeTix.Beleggenerator.BelegGenerator(context, variablen);
                DataTable? mainData = null;
                DataTable? detailData = null;
                // With no tables both inputs stay null; with one table only mainData is set; with
                // three tables the third is ignored.
                var tabellen = Item.GetData();
                if (tabellen != null && tabellen.Length > 0)
                {
                    mainData = tabellen[0];
                    if (tabellen.Length > 1)
                    {
                        detailData = tabellen[1];
                    }
                }
                // A non-empty config file name takes precedence over the inline XML.
                if (beleggenerator.BelegeErzeugen(string.IsNullOrEmpty(configfile) ? configxml : configfile, mainData, detailData))
                {
                    return (true, beleggenerator.GenerierteBelege, beleggenerator.GenerierteBelIDs, beleggenerator.GenerierteBelegnummern, beleggenerator.GenerierterBelegErfassungsart);
                }
                else
                {
                    // Without error text from the context, message is left as the caller passed
                    // it.
                    if (!string.IsNullOrEmpty(context.ErrorMessage))
                    {
                        message = context.ErrorMessage;
                    }
                }
                return (false, 0, null, null, null);
            }
        }
    }
}
