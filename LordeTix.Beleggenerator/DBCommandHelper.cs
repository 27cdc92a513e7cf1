/*
 * Adds one parameter to a provider-neutral DbCommand, optionally as output, and returns it so an
 * output value can be read after the command runs.
 */
using System.Data.Common;

namespace LordeTix.Beleggenerator
{
    /// <summary>
    /// Hilfsklasse zum Einfügen von Parametern in einen DBCommand
    /// </summary>
    public static class DBCommandHelper
    {
        public static DbParameter AddParameter(this DbCommand command, string parameterName, object value, bool isOutput = false)
        {
            DbParameter parm = command.CreateParameter();
            // "id" becomes "@id", while "@id" stays unchanged, so the prefix is never doubled.
            if (!parameterName.StartsWith("@"))
                parameterName = "@" + parameterName;
            parm.ParameterName = parameterName;
            parm.Value = value;
            if (isOutput)
                parm.Direction = System.Data.ParameterDirection.Output;
            command.Parameters.Add(parm);
            return parm;
        }
    }
}
