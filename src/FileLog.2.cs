using BepInEx.Configuration;
using BepInEx.Logging;

namespace Tuneups
{
  // The on-disk log, for what is said while starting up: a message goes straight to the
  // disk log listener as Info, keeping it out of the console; without a disk listener it
  // goes out as Debug.
  internal static class FileLog
  {
    static DiskLogListener s_disk;
    static bool s_looked;

    internal static void Info(ManualLogSource src, string msg)
    {
      if (src == null) return;
      try
      {
        if (!s_looked)
        {
          s_looked = true;
          // Searched only once. If no disk listener is found, every message goes to Debug from
          // then on.
          foreach (ILogListener l in Logger.Listeners) { DiskLogListener d = l as DiskLogListener; if (d != null) { s_disk = d; break; } }
        }
        if (s_disk != null) { s_disk.LogEvent(src, new LogEventArgs(msg, LogLevel.Info, src)); return; }
      }
      catch { s_disk = null; }
      try { src.LogDebug(msg); } catch { }
    }

    // For what is said in the setup: only in the disk log while starting, in the console
    // log like any line afterwards.
    internal static void Setup(ManualLogSource src, string msg)
    {
      // While Starting is true, the message reaches only the disk log.
      if (Starting) Info(src, msg);
      else try { src?.LogInfo(msg); } catch { }
    }

    internal static bool Starting = true;
  }
}
