using System;

namespace GroupBoard
{
    // -----------------------------------------------------------------
    // File-backed log. Hands the line directly to the BepInEx disk log
    // listener; falls back to the source's debug log when none is found.
    // -----------------------------------------------------------------
    internal static class FileLog
    {
        private static BepInEx.Logging.DiskLogListener s_disk;
        private static bool s_looked;
        internal static void Info(BepInEx.Logging.ManualLogSource src, string msg)
        {
            // The listener search runs only once, because s_looked is set before scanning, so a
            // disk listener registered later is never picked up. Any exception here falls through
            // to the debug log.
            try { if (!s_looked) { s_looked = true; foreach (BepInEx.Logging.ILogListener ll in BepInEx.Logging.Logger.Listeners) { BepInEx.Logging.DiskLogListener d = ll as BepInEx.Logging.DiskLogListener; if (d != null) { s_disk = d; break; } } } if (s_disk != null) { s_disk.LogEvent(src, new BepInEx.Logging.LogEventArgs(msg, BepInEx.Logging.LogLevel.Info, src)); return; } } catch (Exception) { }
            // This line is reached only when no disk listener was found or writing to it threw.
            // Errors are swallowed.
            try { if (src != null) { src.LogDebug(msg); } } catch (Exception) { }
        }
    }
}
