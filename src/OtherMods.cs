using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

namespace Tuneups
{
    /// <summary>
    /// Finds the code of other mods, and of the game, by name at run time: other mods aren't
    /// referenced in code. What each lookup found is collected and logged once, and later
    /// changes are logged as they come.
    /// </summary>
    internal static class OtherMods
    {
        /// <summary>
        /// A game type by its full name and its assembly's name.
        /// </summary>
        internal static Type Game(string fullName, string assembly)
        {
            // When the name can't be resolved or throws, the result is null and is noted as "not
            // there"; callers have to handle null.
            Type type = null;
            try
            {
                type = Type.GetType(fullName + ", " + assembly);
            }
            catch
            {
            }
            Note(fullName, type != null ? "found in " + assembly : "not there");
            return type;
        }

        /// <summary>
        /// What each type's lookup found, so a lookup with the same result isn't noted again.
        /// </summary>
        private static readonly Dictionary<string, string> s_seen =
            new Dictionary<string, string>();

        /// <summary>
        /// Holds notes taken before the first Report, which prints them all in one line.
        /// </summary>
        private static readonly List<string> s_lines =
            new List<string>();

        private static bool s_reported;

        /// <summary>
        /// Caps the notes logged after the first Report at 12 per session.
        /// </summary>
        private static int s_lateLogs;

        /// <summary>
        /// A type of another mod. The GUID first, through BepInEx's list of loaded plugins; then
        /// among the loaded assemblies by name.
        /// </summary>
        internal static Type Find(string guid, string assembly, string fullName)
        {
            // With the GUID the plugin's assembly is taken from BepInEx's own list. Among the
            // loaded assemblies by name is a fallback for a plugin the list doesn't know by that GUID.
            Type type = null;
            string found = null;
            string from = null;
            try
            {
                PluginInfo info;
                // This compares against Unity's null, so a destroyed plugin object counts as
                // missing too.
                if (guid != null && Chainloader.PluginInfos.TryGetValue(guid, out info)
                    && info != null && info.Instance != null)
                {
                    Assembly file = info.Instance.GetType().Assembly;
                    from = file.GetName().Name + " (" + guid + ")";
                    // The false argument makes GetType return null instead of throwing when the
                    // type isn't in the plugin's assembly.
                    type = file.GetType(fullName, false);
                }
            }
            catch (Exception ex)
            {
                // The error goes into from, so a type that can't be found later logs why the
                // plugin list failed.
                from = "BepInEx's plugin list: " + ex.Message;
            }
            // The name search runs only when the GUID path found nothing and an assembly name was
            // given.
            if (type == null && assembly != null)
            {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        if (a.GetName().Name != assembly)
                        {
                            continue;
                        }
                        // from keeps the GUID path's text when there was one; the assembly name is
                        // only the fallback label.
                        if (from == null)
                        {
                            from = assembly;
                        }
                        type = a.GetType(fullName, false);
                        if (type != null)
                        {
                            found = assembly;
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            // found is set only by the name search; a hit through the GUID path is labelled with
            // from, which holds the assembly name and GUID.
            Note(fullName, type != null ? "found in " + (found ?? from) : "not there" + (from != null ? " (looked in " + from + ")" : ""));
            return type;
        }

        private static void Note(string fullName, string what)
        {
            string was;
            // Only a changed result is noted again; a repeat of the same lookup stays silent.
            if (s_seen.TryGetValue(fullName, out was) && was == what)
            {
                return;
            }
            s_seen[fullName] = what;
            // Before the first Report, notes are queued rather than logged one line each.
            if (!s_reported)
            {
                s_lines.Add(fullName + " " + what);
                return;
            }
            if (s_lateLogs++ < 12)
            {
                FileLog.Info(TuneupsPlugin.Log, "Other mods' code: " + fullName + " " + what + " (looked up in that mod's own files only).");
            }
        }

        /// <summary>Logs what was looked up so far, once per session; later calls do nothing.</summary>
        internal static void Report()
        {
            if (s_reported)
            {
                return;
            }
            // Set before logging, so any Note made from now on is logged right away instead of
            // being queued.
            s_reported = true;
            FileLog.Setup(TuneupsPlugin.Log, "Other mods' code looked up in each mod's own files only (no search through every mod): "
                + (s_lines.Count > 0 ? string.Join("; ", s_lines.ToArray()) : "nothing") + ".");
            // Cleared because no later call will print these lines again.
            s_lines.Clear();
        }
    }
}
