using BepInEx.Logging;

namespace Tuneups
{
    // Writes a line to BepInEx's log file only, not to the console, while the plugin is starting.
    internal static class FileLog
    {
        /// <summary>
        /// The disk listener, once found.
        /// </summary>
        private static DiskLogListener diskListener;
        /// <summary>
        /// Set before the search, so the listeners are searched at most once, even if that search
        /// throws.
        /// </summary>
        private static bool looked;

        // Straight to the disk log listener when there is one; otherwise as a debug line.
        internal static void Info(ManualLogSource source, string message)
        {
            if (source == null) return;

            try
            {
                if (!looked)
                {
                    looked = true;
                    foreach (ILogListener listener in Logger.Listeners)
                    {
                        if (listener is DiskLogListener disk)
                        {
                            diskListener = disk;
                            break;
                        }
                    }
                }
                if (diskListener != null)
                {
                    // Sent to the disk listener directly, so the console listener never sees it.
                    diskListener.LogEvent(source, new LogEventArgs(message, LogLevel.Info, source));
                    return;
                }
            }
            catch
            {
                // After a failure the line goes out as a debug line, and the search is not tried
                // again.
                diskListener = null;
            }

            try { source.LogDebug(message); } catch { }
        }
        internal static bool Starting = true;

        // While starting, to the file only; after that, an ordinary info line.
        internal static void Setup(ManualLogSource source, string message)
        {
            // While Starting is true, the line goes to the file only; once it is false, it is an
            // ordinary info line.
            if (Starting) Info(source, message);
            else try { source?.LogInfo(message); } catch { }
        }

        private static int s_answers;

        // An answer went out to another player's game: noted in the file, a few times a session.
        internal static void Answer()
        {
            if (s_answers++ < 10) Info(TuneupsPlugin.Log, "Take food out of troughs: the answer went to the other player's game over the network.");
        }
    }
}
