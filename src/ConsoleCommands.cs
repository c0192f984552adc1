using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Tuneups
{
    // The mod's own console commands (DevCommands.cs): adding one to the game's list of commands (Terminal.commands),
    // which is what the console's type-ahead list and the help page read, and taking it away again
    // (the commands are added and removed while the player's settings change).
    internal static class ConsoleCommands
    {
        /// <summary>
        /// Looked up once and kept. If a lookup finds nothing, the field stays null and the lookup
        /// is tried again on the next call.
        /// </summary>
        private static FieldInfo s_commands;
        private static MethodInfo s_updateList;

        // The game's list of console commands (Terminal.commands), or null if there is none to read.
        private static Dictionary<string, Terminal.ConsoleCommand> All()
        {
            if (s_commands == null)
            {
                s_commands = AccessTools.Field(typeof(Terminal), "commands");
            }
            // GetValue(null) reads the field as a static one. A value of another type also gives
            // null.
            return s_commands == null ? null : s_commands.GetValue(null) as Dictionary<string, Terminal.ConsoleCommand>;
        }

        // Add a cheat command called `name`. Returns null, and says why in `why`, if the game's list of commands can't be
        // reached or a console command called that is there already.
        internal static Terminal.ConsoleCommand Add(string name, string description, Terminal.ConsoleEvent action,
            Terminal.ConsoleOptionsFetcher options, out string why)
        {
            why = null;
            Dictionary<string, Terminal.ConsoleCommand> list = All();
            if (list == null)
            {
                why = "the game's list of console commands wasn't found";
                return null;
            }
            Terminal.ConsoleCommand taken;
            // An entry holding null counts as free.
            if (list.TryGetValue(name, out taken) && taken != null)
            {
                why = "another mod already has a console command called " + name;
                return null;
            }
            // The list is not touched here. UpdateLists follows, so the help page and type-ahead
            // show the new command.
            Terminal.ConsoleCommand command = new Terminal.ConsoleCommand(name, description, action, true, false,
                false, false, false, false, options, false, false, false);
            UpdateLists();
            return command;
        }

        // Take the command called `name` away again, if it's the mod's own `ours`: put the help page and the console's
        // type-ahead list back the way they are without it. (If it has already gone, nothing.)
        internal static void Remove(string name, Terminal.ConsoleCommand ours)
        {
            if (ours == null)
            {
                return;
            }
            Dictionary<string, Terminal.ConsoleCommand> list = All();
            Terminal.ConsoleCommand taken;
            // Only the mod's own object is removed. A command another mod has put under the same
            // name stays.
            if (list != null && list.TryGetValue(name, out taken) && taken == ours)
            {
                list.Remove(name);
            }
            // Runs even when nothing was removed.
            UpdateLists();
        }

        // Terminal.updateCommandList() builds the help pages and the list the console's type-ahead box is filtered from, and
        // reads the list when it is built, so a command added or taken away shows up only once it runs again.
        private static void UpdateLists()
        {
            try
            {
                if (s_updateList == null)
                {
                    s_updateList = AccessTools.Method(typeof(Terminal), "updateCommandList");
                }
                if (s_updateList == null)
                {
                    return;
                }
                // The console and the chat are both Terminals and each builds its own lists, so
                // both are rebuilt. Either may not exist yet.
                if (Console.instance != null)
                {
                    s_updateList.Invoke(Console.instance, null);
                }
                if (Chat.instance != null)
                {
                    s_updateList.Invoke(Chat.instance, null);
                }
            }
            catch
            {
                // Cosmetic: the console still works without its type-ahead list being rebuilt.
            }
        }
    }
}
