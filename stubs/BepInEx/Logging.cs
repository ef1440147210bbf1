// Stand-in for BepInEx.Logging: a log source printing lines to standard output as BepInEx's console does.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
        Debug,
    }

    public class ManualLogSource
    {
        private static readonly object Sync = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>Prints "[Level  :    Source] data", the level padded to 7 and the source to 10 characters.</summary>
        public void Log(LogLevel level, object data)
        {
            lock (Sync)
            {
                Console.Out.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
                Console.Out.Flush();
            }
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
