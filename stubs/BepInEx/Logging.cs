// Stand-in for BepInEx.Logging: log sources that write, from any thread, to the console and to
// LogOutput.log under the loader's root.
using System;
using System.IO;

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public static class Logger
    {
        static readonly object s_lock = new object();

        /// <summary>Every line logged, as (level, source, text): the host and tests may listen.</summary>
        public static event Action<LogLevel, string, string> LogEvent;

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(LogLevel level, string source, object data)
        {
            string text = data?.ToString() ?? "null";
            string line = $"[{level,-7}:{source,10}] {text}";
            lock (s_lock)
            {
                System.Console.WriteLine(line);
                try { File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                LogEvent?.Invoke(level, source, text);
            }
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
