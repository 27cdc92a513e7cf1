/*
 * Test plug-in whose Excute echoes function name, parameter and Mandant id into result, answers
 * the Frage variable with an added exclamation mark and fails only for the function name Fehler.
 */
using System.Collections.Generic;
using LordeTix.cyvaro.SageAPI;
using Sagede.OfficeLine.Engine;

namespace LordeTix.Tests
{
    /// <summary>An external plug-in, loaded by APIDataService as "LordeTix.Tests".</summary>
    public class Plugin : ISageAPIServerPlugin
    {
        public bool Excute(Mandant mandant, string functionName, string parameter, Dictionary<string, string> variablen, ref string result, ref string message)
        {
            result = $"{functionName}({parameter}) für Mandant {mandant.Id}";
            message = "vom Plugin";
            variablen["Antwort"] = variablen["Frage"] + "!";
            return functionName != "Fehler";
        }
    }
}
