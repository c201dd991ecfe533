/*
 * Static logging front end that sends messages to an ILogger, which is either imported through MEF
 * or passed to SetLogger, and keeps only those levels that LogLevel allows.
 */
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using VVVV.Core.Logging;

namespace ZenviNex.LanbeNia
{
    internal class Debug
    {
        /// <summary>
        /// Threshold for LogMessage, LogWarning and LogError, compared through LogType's numeric
        /// order. With the default of Error, only LogError output gets through.
        /// </summary>
        public static LogType LogLevel = LogType.Error;

        [Import()]
        static ILogger _logger;

        public static void SetLogger(ILogger logger)
        {
            _logger = logger;
        }

        public static void LogDebug(object message)
        {
            // Debug output needs an exact match rather than a threshold. While no logger is set,
            // `?.` drops every message.
            if (LogLevel == LogType.Debug)
                _logger?.Log(LogType.Debug, message.ToString());
        }

        public static void LogMessage(object message)
        {
            if (LogLevel <= LogType.Message)
                _logger?.Log(LogType.Message, message.ToString());
        }

        public static void LogWarning(object message)
        {
            if (LogLevel <= LogType.Warning)
                _logger?.Log(LogType.Warning, message.ToString());
        }

        public static void LogError(object message)
        {
            if (LogLevel <= LogType.Error)
                _logger?.Log(LogType.Error, message.ToString());
        }
    }
}
