// Stands in for BepInEx.Logging: log sources send each line to every listener in Logger.Listeners; the
// disk listener writes BepInEx/LogOutput.log, the console listener standard output.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public override string ToString() => "[" + Level.ToString().PadRight(7) + ":" + (Source?.SourceName ?? "").PadLeft(10) + "] " + Data;
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            foreach (ILogListener listener in new List<ILogListener>(Logger.Listeners)) listener.LogEvent(this, args);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
    }

    public class DiskLogListener : ILogListener
    {
        private readonly StreamWriter m_writer;

        public DiskLogListener(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            m_writer = new StreamWriter(path, false) { AutoFlush = true };
        }

        /// <summary>
        /// This stub writes every level, Debug included; BepInEx's disk listener writes only the
        /// levels it is set to show.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            lock (m_writer) m_writer.WriteLine(eventArgs.ToString());
        }

        public void Dispose() => m_writer.Dispose();
    }

    // Debug lines stay out of the console, as BepInEx's default console level has it.
    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if (eventArgs.Level != LogLevel.Debug) System.Console.WriteLine(eventArgs.ToString());
        }

        public void Dispose() { }
    }
}
