// Stand-in for BepInEx.Logging: ManualLogSource writes each line to the console and raises
// Logger.LineLogged with it, so a run can show the plug-in's log.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32
    }

    public static class Logger
    {
        /// <summary>Raised with each line logged (the source, the level and the text).</summary>
        public static event Action<ManualLogSource, LogLevel, string> LineLogged;

        internal static ManualLogSource LoaderLog { get; } = new ManualLogSource("BepInEx");

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(ManualLogSource source, LogLevel level, object data)
        {
            // The loader's console leaves Debug lines out by default.
            if (level != LogLevel.Debug)
                Console.WriteLine($"[{level,-7}:{source.SourceName,10}] {data}");
            LineLogged?.Invoke(source, level, data?.ToString());
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Write(this, level, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
