/*
 * Routes all logging through one shared logger that is created on first use, with static helpers
 * for verbose, error, timing and exception entries. Exceptions are turned into text as message,
 * then stack trace, then the same text for each inner exception in turn.
 */
using System;
using Sagede.Core.Logging;
using System.Text;

namespace LordeTix.cyvaro.SageAPI
{
    public class TraceLog
	{
		private static readonly object LockObject = new object();
		private static ILogger _logger;

		private static ILogger Logger
		{
			get
			{
				// The lock makes concurrent first callers share a single logger instead of each
				// creating one.
				lock (LockObject)
				{
					if (_logger == null)
					{
						_logger = LogManager.GetLogger("LordeTix", "LordeTix.cyvaro.SageAPI");
					}

					return _logger;
				}
			}
		}

		public static void LogVerbose(string message, params object[] args)
		{
			Logger.LogVerbose(message, args);
		}

		public static void LogError(string message, params string[] args)
		{
			Logger.LogError(message, args);
		}

		public static void LogException(Exception ex)
		{
			if (ex == null)
			{
				return;
			}

			Logger.Error(BuildExceptionLog(ex));
		}

		public static string BuildExceptionLog(Exception ex)
		{
			if (ex == null)
			{
				return string.Empty;
			}

			var sb = new StringBuilder();
			sb.AppendLine(ex.Message);
			sb.Append(ex.StackTrace);
			if (ex.InnerException != null)
			{
				// Recursion walks the whole InnerException chain, outermost first, with a line
				// break between levels.
				var inner = BuildExceptionLog(ex.InnerException);
				if (!string.IsNullOrWhiteSpace(inner))
				{
					sb.AppendLine();
					sb.Append(inner);
				}
			}
			return sb.ToString();
		}

		public static void LogTime(string measurement, long start)
		{
			Logger.LogTime(measurement, start);
		}
	}
}
