/*
 * Runs the generator as an Office Line macro process: Execute reads the configuration and the
 * connection flag from the incoming named parameters, creates a Context for the current mandant,
 * runs BelegGenerator.BelegeErzeugen, and writes the generated count, IDs and document numbers
 * back into the same parameter collection. A failure, whether reported by the generator or thrown,
 * is signalled through cancel and cancelMessage, and the parameter collection is returned on every
 * path. The Context lives in a using block, so it is disposed before Execute returns.
 */
using Sagede.OfficeLine.Shared.RealTimeData.MacroProcess;
using Sagede.Shared.RealTimeData.Common;
using Sagede.Shared.RealTimeData.Common.Enumerations;
using System;
using System.Linq;

namespace LordeTix.Beleggenerator
{
    public class BeleggeneratorMacro : MacroProcessBase
    {
        protected override string Name => "LordeTix.Beleggenerator";

        /// <summary>
        /// Configuration can come as _Config, _ConfigXML or _ConfigDatei, with _Parameter1 as a
        /// fallback when all three are empty; the chosen string is passed whole to BelegeErzeugen,
        /// which tells inline XML from a file path by a leading '&lt;'.
        /// </summary>
        protected override NamedParameters Execute(NamedParameters parameters, ref bool cancel, ref string cancelMessage)
        {

            try
            {
                TraceLog.LogVerbose("Execute Macro Mandant {0}", this.Mandant.Id);
                using (var ctx = new Context())
                {
                    // SageConnection
                    var useSageConnection = Converter.AsBoolean(parameters.TryGetItem("_UseSageConnenction")?.Value);
                    TraceLog.LogVerbose("Execute Macro _UseSageConnenction {0}", useSageConnection);
                    // Only stores the flag on the Context as UseSageConnection; no connection is
                    // opened here.
                    ctx.Init(this.Mandant, useSageConnection);

                    // Parameter Config
                    var configJson = Converter.AsString(parameters.TryGetItem("_Config")?.Value);
                    TraceLog.LogVerbose("Execute Macro Config {0}", configJson);

                    // Parameter ConfigDatei
                    var configDatei = Converter.AsString(parameters.TryGetItem("_ConfigDatei")?.Value);
                    TraceLog.LogVerbose("Execute Macro Config-Datei {0}", configDatei);

                    // Parameter XmlText
                    var configXML = Converter.AsString(parameters.TryGetItem("_ConfigXML")?.Value);
                    TraceLog.LogVerbose("Execute Macro Config-XML Länge {0}", configXML.Length);

                    // SageWorkFlow
                    if (string.IsNullOrEmpty(configJson) && string.IsNullOrEmpty(configDatei) && string.IsNullOrEmpty(configXML))
                    {
                        // Only consulted when none of the three named configuration parameters has
                        // a value, and then treated exactly like _Config.
                        configJson = Converter.AsString(parameters.TryGetItem("_Parameter1")?.Value);
                        TraceLog.LogVerbose("Execute Macro Parameter1 {0}", configJson);
                    }

                    // With no configuration source at all, the macro cancels without creating a
                    // generator.
                    if (string.IsNullOrEmpty(configJson) && string.IsNullOrEmpty(configDatei) && string.IsNullOrEmpty(configXML))
                    {
                        cancel = true;
                        cancelMessage = "Es wurde keine Config-Datei angegeben";
                        return parameters;
                    }

                    // The incoming parameters are handed on as SageParameters, and no variables
                    // dictionary is passed.
                    var bg = new BelegGenerator(ctx, null, parameters);

                    // Precedence is _Config (or _Parameter1), then _ConfigXML, then _ConfigDatei,
                    // e.g. with both _ConfigXML and _ConfigDatei set the XML text wins.
                    if (string.IsNullOrEmpty(configJson)) configJson = configXML;
                    if (string.IsNullOrEmpty(configJson)) configJson = configDatei;

                    if (bg.BelegeErzeugen(configJson, null, null))
                    {
                        cancel = false;
                        cancelMessage = string.Empty;
                        parameters.Add(new NamedParameter("_AnzahlBelege", bg.GenerierteBelege));
                        if (bg.GenerierteBelIDs != null)
                        {
                            // A single ID is returned as its own value and several as one text
                            // joined by ';', e.g. IDs 5 and 7 give '5;7'.
                            if (bg.GenerierteBelIDs.Count == 1)
                            {
                                parameters.Add(new NamedParameter("_GenerierteBelID", bg.GenerierteBelIDs[0]));
                            }
                            else
                            {
                                parameters.Add(new NamedParameter("_GenerierteBelID", string.Join(";", bg.GenerierteBelIDs), DataTypeSimple.Text, true));
                            }
                        }
                        // Document numbers follow the same single-or-joined rule but are only
                        // added when at least one exists.
                        if ((bg.GenerierteBelegnummern != null) && (bg.GenerierteBelegnummern.Count > 0))
                        {
                            if (bg.GenerierteBelegnummern.Count == 1)
                            {
                                parameters.Add(new NamedParameter("_GenerierteBelegnummer", bg.GenerierteBelegnummern[0]));
                            }
                            else
                            {
                                parameters.Add(new NamedParameter("_GenerierteBelegnummer", string.Join(";", bg.GenerierteBelegnummern), DataTypeSimple.Text, true));
                            }
                        }
                    }
                    else
                    {
                        cancel = true;
                        // The error text left in the Context, for example when the configuration
                        // cannot be parsed or loaded, becomes the cancel message; when there is
                        // none, a generic message is used.
                        cancelMessage = string.IsNullOrEmpty(ctx.ErrorMessage) ? "Allgemeiner Fehler" : ctx.ErrorMessage;
                    }
                }
                return parameters;
            }
            catch (Exception ex)
            {
                cancel = true;
                TraceLog.LogException(ex);
                cancelMessage = ex.Message;
                return parameters;
            }
            finally
            {
                // Runs on every exit path, including the exception path, and logs success as the
                // negation of cancel.
                TraceLog.LogVerbose("Execute Beleggenerator Macro Mandant {0} successfull {1}", this.Mandant.Id, !cancel);
            }
        }

        protected override void Prepare()
        {
        }
    }
}
