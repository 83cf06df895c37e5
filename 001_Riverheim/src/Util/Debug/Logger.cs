/*
 * Sends messages at three levels through one replaceable static handler. By default the handler
 * writes the message to the console and ignores the level.
 */
using System;

namespace Riverheim.Util.Debug
{
    public static class Logger
    {
        public enum LogLevel
        {
            Info,
            Warning,
            Error,
        }

        private static Action<LogLevel, object> impl = (_, message) =>
        {
            System.Console.WriteLine(message);
        };

        /// <summary>
        /// The handler is process-wide, so replacing it changes where every later call from any
        /// caller goes.
        /// </summary>
        public static void SetLogger(Action<LogLevel, object> logger) { impl = logger; }

        public static void LogInfo(object message) { impl(LogLevel.Info, message); }
        public static void LogWarning(object message) { impl(LogLevel.Warning, message); }
        public static void LogError(object message) { impl(LogLevel.Error, message); }
    }
}
