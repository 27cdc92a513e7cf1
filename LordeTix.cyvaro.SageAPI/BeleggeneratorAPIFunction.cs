/*
 * Runs the document generator for a server plugin request. A generator context bound to the
 * mandant is opened and disposed by the using block on every path, including the thrown exception.
 * Variables come from the request JSON, and options come from named parameters. The configuration
 * is either a file name or the inline parameter XML. The outcome is returned as a tuple; on
 * failure the context's error text, if any, is copied into message.
 */
using Sagede.OfficeLine.Engine;
using System;
using System.Collections.Generic;
using System.Xml.XPath;

namespace LordeTix.cyvaro.SageAPI
{
    public class BeleggeneratorAPIFunction
    {
        ServerPluginItem Item { get; }
        Mandant Mandant { get; }
        public BeleggeneratorAPIFunction(Mandant mandant, ServerPluginItem item)
        {
            Mandant = mandant;
            Item = item;
        }

        /// <summary>
        /// The tuple holds the success flag, the number of generated documents, their IDs and
        /// numbers, and the generator's Erfassungsart as BelTyp; on failure it is (false, 0, null,
        /// null, null).
        /// </summary>
        public (bool Success, int Belege, List<int>? BelIDs, List<string>? Belegnummern, int? BelTyp) BelegGenerieren(ref string message)
        {
            TraceLog.LogVerbose("Execute BeleggeneratorAPIFunction Mandant {0}", Mandant.Id);
            using (var context = new LordeTix.Beleggenerator.Context())
            {
                var variablen = Item.GetVariablenFromJSON(false);
                var useSageConnection = Item.GetParameterBoolean("UseSageConnenction", false);
                TraceLog.LogVerbose("Execute UseSageConnenction {0}", useSageConnection);
                // The context must be initialised before the generator is built, since the
                // generator works through it.
                context.Init(Mandant, useSageConnection);
                var configfile = Item.GetParameterString("ConfigFile");
                TraceLog.LogVerbose("Execute ConfigFile '{0}'", configfile);
                string configxml = Item.Parameter.AsString();
                TraceLog.LogVerbose("Execute Config-XML Länge {0}", configxml.Length);
                // With neither a file name nor inline XML there is nothing to run; when both are
                // present the file name wins (see the call below).
                if (string.IsNullOrEmpty(configfile) && string.IsNullOrEmpty(configxml))
                {
                    throw new ArgumentNullException("Missing Config");
                }
                var beleggenerator = new LordeTix.Beleggenerator.BelegGenerator(context, variablen);
                if (beleggenerator.BelegeErzeugen(string.IsNullOrEmpty(configfile) ? configxml : configfile))
                {
                    return (true, beleggenerator.GenerierteBelege, beleggenerator.GenerierteBelIDs, beleggenerator.GenerierteBelegnummern, beleggenerator.GenerierterBelegErfassungsart);
                }
                else
                {
                    // message keeps its incoming value when the context has no error text.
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
