/*
 * Plugins run a named function for a Mandant, returning success and passing result and message
 * text back by ref.
 */
using System.Collections.Generic;
using Sagede.OfficeLine.Engine;

namespace LordeTix.cyvaro.SageAPI
{
    public interface ISageAPIServerPlugin
    {
        bool Excute(Mandant mandant, string functionName, string parameter, Dictionary<string, string> variablen, ref string result, ref string message);
    }
}
