/*
 * Static logging façade that forwards verbose, error, exception and timing messages to one logger
 * for the LordeTix.Beleggenerator category, which is created lazily under a lock on first use.
 */
using Sagede.Core.Logging;
using System;

namespace LordeTix.Beleggenerator
{
    public class TraceLog
    {
        private static ILogger _logger;
        private static ILogger Logger
        {
            get
            {
                lock (LockObject)
                {
                    if (_logger == null)
                    {
                        _logger = LogManager.GetLogger("LordeTix", "LordeTix.Beleggenerator");
                    }
                    return _logger;
                }
            }
        }

        private static readonly object LockObject = new object();

        public static void LogVerbose(string message)
        {
            Logger.LogVerbose(message);
        }

        public static void LogVerbose(string message, params object[] args)
        {
            Logger.LogVerbose(message, args);
        }

        public static void LogError(string message)
        {
            Logger.LogError(message);
        }

        /// <summary>
        /// Only string arguments are accepted for the message placeholders.
        /// </summary>
        public static void LogError(string message, params string[] args)
        {
            Logger.LogError(message, args);
        }

        /// <summary>
        /// Logs the message and stack trace, then recurses into each inner exception in turn, so a
        /// chain of three exceptions produces three error entries; a null argument logs nothing.
        /// </summary>
        public static void LogException(Exception ex)
        {
            if (ex == null) return;
            Logger.Error($"{ex.Message},{Environment.NewLine},{ex.StackTrace}");
            if (ex.InnerException != null)
            {
                LogException(ex.InnerException);
            }
        }

        public static void LogTime(string measurement, long start)
        {
            Logger.LogTime(measurement, start);
        }
    }
}
