/*
 * Checks the plugin's own reporting. One test covers the tuneups console command's status list and
 * the one-line load summary in the log. The other covers how FileLog.Setup routes a setup line
 * depending on FileLog.Starting: a listener on the BepInEx logger shows which lines reached
 * listeners, and the log file shows which reached disk.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Xunit;

namespace Tuneups.Tests
{
    public class PluginTests
    {
        [Fact]
        public void TuneupsCommandPrintsTheVersionAndAStatusLineForEachFix()
        {
            List<string> lines = Started.Run("tuneups");

            Assert.Equal("Tuneups 1.1.16", lines[0]);
            // The count covers the version line and every fix's status line, so adding or removing
            // a tweak changes it.
            Assert.Equal(36, lines.Count);
            // Made for published builds that no stand-in matches: it says why it is off.
            Assert.StartsWith("Faster enemy HUD (BetterUI): off: ", lines[5]);
            // Turned off in the .cfg before the start.
            Assert.Contains("Seasonal items all year: off: turned off in the settings", lines);
            Assert.Matches(@"Tuneups 1\.1\.16 loaded: \d+ tweaks on, \d+ off \(details in LogOutput\.log\)\.", Started.Log());
        }

        /// <summary>
        /// Keeps the text of every log event it is sent, so a test can compare exactly which lines
        /// reached the logger's listeners.
        /// </summary>
        internal sealed class Seen : ILogListener
        {
            internal readonly List<string> Lines = new List<string>();
            public void LogEvent(object sender, LogEventArgs e) => Lines.Add(e.Data.ToString());
            public void Dispose() { }
        }

        [Fact]
        public void FileLogSetupWritesToDiskOnlyWhileStarting()
        {
            Started.Plugin();
            var seen = new Seen();
            Logger.Listeners.Add(seen);
            // The finally removes the listener and clears Starting even if Setup throws, so no
            // later test sees a stuck start flag.
            try
            {
                FileLog.Starting = true;
                FileLog.Setup(TuneupsPlugin.Log, "setup line while starting");
                FileLog.Starting = false;
                FileLog.Setup(TuneupsPlugin.Log, "setup line after the start");
            }
            finally { Logger.Listeners.Remove(seen); FileLog.Starting = false; }

            // Only the line sent after the start reached listeners; the line sent while starting
            // is expected in the log file alone.
            Assert.Equal(new[] { "setup line after the start" }, seen.Lines);
            Assert.Contains("setup line while starting", Started.Log());
        }
    }
}
