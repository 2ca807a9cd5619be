// Stand-in for BepInEx's logging (plain, not BepInEx's code): sources hand each line to every
// listener; the disk listener writes LogOutput.log.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    /// <summary>
    /// Fatal, Message, None and All are missing here, unlike BepInEx's LogLevel.
    /// </summary>
    public enum LogLevel { Error = 2, Warning = 4, Info = 16, Debug = 32 }

    public interface ILogSource { string SourceName { get; } }

    public interface ILogListener { void LogEvent(object sender, LogEventArgs eventArgs); }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source?.SourceName,10}] {Data}";
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            foreach (ILogListener l in new List<ILogListener>(Logger.Listeners)) l.LogEvent(this, e);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    /// <summary>Writes every line but the debug ones to the log file.</summary>
    public class DiskLogListener : ILogListener
    {
        private readonly string _path;

        public DiskLogListener(string path)
        {
            _path = path;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, "");
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if (eventArgs.Level == LogLevel.Debug) return;
            File.AppendAllText(_path, eventArgs + Environment.NewLine);
        }
    }
}
