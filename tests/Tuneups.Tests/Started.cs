using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// The plugin, its Harmony patches and the game's statics live once per process, so every test shares one
// start through the host, and the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tuneups.Tests
{
    internal static class Started
    {
        // A setting changed in the .cfg before the start, to be seen in its status line.
        internal const string PresetSection = "7 - Seasonal items", PresetKey = "All seasonal items all year";

        private static readonly Lazy<string> s_folder = new Lazy<string>(() =>
        {
            string folder = Path.Combine(Path.GetTempPath(), "tuneups-tests-" + Environment.ProcessId);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "sylero.Tuneups.cfg"),
                "[" + PresetSection + "]\n" + PresetKey + " = false\n");
            Host.Start(folder);
            return folder;
        });

        internal static void Plugin() => _ = s_folder.Value;

        // Runs a console line through the host; the lines the console printed for it come back.
        internal static List<string> Run(string line)
        {
            Plugin();
            int before = global::Console.instance.m_chatBuffer.Count;
            Host.Run(line);
            return global::Console.instance.m_chatBuffer.Skip(before).ToList();
        }

        internal static string Log()
        {
            Plugin();
            using var reader = new StreamReader(new FileStream(Host.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }
    }
}
