/*
 * Runs the seeitems console command, which hangs an orb and a distance label over matching loose
 * items near the local player. Apply registers or removes the command. Run parses the arguments,
 * resets the search with Clear, stores the names and radius, then calls Refresh and prints a
 * Summary built from the fresh results. Tick repeats Refresh every RefreshSeconds, and Follow
 * moves the laid markers every frame. The marker state lives in static fields: s_marked maps each
 * marked item to its marker, s_pool keeps hidden markers for reuse, and each Refresh gets a new
 * s_stamp, which tells the markers still wanted from the ones to release.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Tuneups
{
    // seeitems marks the items lying loose in the world around the player, through walls, by the
    // name the item has or its prefab's name (seeitems iron, seeitems all 50, seeitems off).
    //
    // The list every loose item registers itself in is ItemDrop.s_instances, which is private, so
    // it is found once with AccessTools.Field and read from then on. Only what is loaded around the
    // player is in it, so an item out of range has no marker until it comes near.
    internal static class SeeItems
    {
        /// <summary>
        /// The same string is used to register and remove the command, and to name the shared orb
        /// material in Take.
        /// </summary>
        internal const string Name = "seeitems";
        internal const string Usage = "seeitems <name> [more names] [radius]   or   seeitems all [radius]   or   seeitems off";
        internal const string Help = "<name> [more names] [radius] | all [radius] | off - Tuneups: mark items lying in the world through walls (seeitems wood, seeitems iron silver 200, seeitems all 50); seeitems off takes the marks away.";
        /// <summary>
        /// The cap on markers laid in each Refresh. When SeeObjects is active, loose piles and
        /// objects share it through Share. For example, with 80 matches only the 64 nearest get
        /// markers.
        /// </summary>
        internal const int MostMarkers = 64;
        /// <summary>
        /// Refresh rescans on this interval. Follow still repositions the existing markers every
        /// call in between.
        /// </summary>
        internal const float RefreshSeconds = 0.5f;

        /// <summary>
        /// Status returns this text while no command is registered. Apply sets it on every outcome.
        /// </summary>
        internal static string State = "not added yet";
        /// <summary>
        /// Either the parsed names or the single entry "all". A non-empty list means a search is
        /// running; Tick, Status and Clear all test its Count.
        /// </summary>
        private static readonly List<string> s_names = new List<string>();
        /// <summary>
        /// The readable description of the current search used in messages: "every item" for all,
        /// otherwise the shown names joined by ", ".
        /// </summary>
        private static string s_asked = "";

        /// <summary>
        /// -1 means no count has been recorded for this search yet, so the first Refresh stores a
        /// count without logging a change.
        /// </summary>
        private static int s_lastCount = -1;
        /// <summary>
        /// Maps each item to the marker currently laid on it. Release and Clear are the only places
        /// entries leave.
        /// </summary>
        private static readonly Dictionary<ItemDrop, SeeCreatures.Marker> s_marked = new Dictionary<ItemDrop, SeeCreatures.Marker>();
        /// <summary>
        /// Hidden markers waiting for reuse. Take pops from here before building a new one, and
        /// Release and Recycle push back onto it.
        /// </summary>
        private static readonly Stack<SeeCreatures.Marker> s_pool = new Stack<SeeCreatures.Marker>();
        /// <summary>
        /// Caches the Matches verdict per item, false verdicts included. Clear and Forget reset it,
        /// and Refresh prunes destroyed items once it passes 2048 entries.
        /// </summary>
        private static readonly Dictionary<ItemDrop, bool> s_matches = new Dictionary<ItemDrop, bool>();
        /// <summary>
        /// Holds the Fish component of each matching item that has one, looked up once in Matches.
        /// </summary>
        private static readonly Dictionary<ItemDrop, Fish> s_fish = new Dictionary<ItemDrop, Fish>();
        /// <summary>
        /// The matches within the radius from the last Refresh, each with its squared distance,
        /// sorted nearest first. Summary and SummaryWithObjects read this list and s_total, so
        /// Refresh must run before either of them.
        /// </summary>
        private static readonly List<KeyValuePair<ItemDrop, float>> s_found = new List<KeyValuePair<ItemDrop, float>>();
        /// <summary>
        /// A scratch list that collects keys first, because entries can't be removed from s_marked
        /// or s_matches while they are being enumerated.
        /// </summary>
        private static readonly List<ItemDrop> s_gone = new List<ItemDrop>();

        /// <summary>
        /// The registered command, or null when none is registered. Apply checks it so the command
        /// is never added twice.
        /// </summary>
        private static Terminal.ConsoleCommand s_command;

        /// <summary>
        /// Set for an "all" search. Matches then accepts every item that isn't a piece, without
        /// comparing names.
        /// </summary>
        private static bool s_all;

        // Only told once per search that there are more than the markers shown.
        private static bool s_capTold;

        // The radius the markers find within.
        private static float s_radius;
        /// <summary>
        /// The Time.time after which Tick calls Refresh again.
        /// </summary>
        private static float s_nextRefresh;
        /// <summary>
        /// These counters cap log lines: changes in the found count (10 per search, reset in Run),
        /// search and clear lines (60), tick errors (5) and marker-cap notes (10).
        /// </summary>
        private static int s_countLogs;
        private static int s_logs;
        private static int s_errors;
        private static int s_capLogs;
        /// <summary>
        /// The item count of the found piles, each stack counted as at least 1.
        /// </summary>
        private static int s_total;
        /// <summary>
        /// Bumped once per Refresh. Any marker in s_marked whose Stamp differs after the laying
        /// loop was not wanted this time and is released.
        /// </summary>
        private static int s_stamp;

        /// <summary>
        /// One material shared by every item orb. Take creates it on first need, and ColorChanged
        /// recolours all orbs through it.
        /// </summary>
        private static Material s_material;
        private static bool s_lookTold;
        /// <summary>
        /// Caches the reflected field of the game's static list of loose items.
        /// </summary>
        private static FieldInfo s_instancesField;
        /// <summary>
        /// This cache and s_knownPrefabs are tied to the ObjectDB in s_knownFrom and rebuilt when
        /// the instance changes.
        /// </summary>
        private static List<KeyValuePair<string, string>> s_known;
        private static List<string> s_knownPrefabs;
        private static ObjectDB s_knownFrom;

        internal static string Status()
        {
            // While no command is registered, State explains why.
            if (s_command == null)
            {
                return State;
            }
            if (s_names.Count == 0)
            {
                return "added (nothing marked now)";
            }
            // The count includes objects marked by SeeObjects, so it can be higher than the loose
            // piles alone.
            return "added (marking " + s_asked + " within " + DevCommands.Metres(s_radius) + ": " + (s_marked.Count + SeeObjects.Marked).ToString() + " marked now)";
        }

        internal static void Apply(bool add)
        {
            try
            {
                if (add)
                {
                    // A second add while the command is already registered does nothing.
                    if (s_command != null)
                    {
                        return;
                    }

                    // Without the game's list of loose items there is no command rather than one
                    // that finds nothing.
                    if (Instances() == null)
                    {
                        State = "not added: the game's list of items lying in the world isn't the one this was made for";
                        TuneupsPlugin.Log?.LogWarning("Console command seeitems not added: the game's list of items lying in the world (ItemDrop.s_instances) wasn't found.");
                        return;
                    }

                    // On failure the helper returns null and sets why, which is then stored in
                    // State and logged.
                    s_command = ConsoleCommands.Add(Name, Help,
                        new Terminal.ConsoleEvent(Run), new Terminal.ConsoleOptionsFetcher(TabOptions), out string why);

                    if (s_command == null)
                    {
                        State = "not added: " + why;
                        TuneupsPlugin.Log?.LogWarning("Console command seeitems not added: " + why + ".");
                        return;
                    }

                    State = "added";
                    FileLog.Setup(TuneupsPlugin.Log, "Console command seeitems added (a cheat command: needs devcommands on): " + Usage + ".");
                    return;
                }

                // Markers come down and s_names is emptied first, so Tick stops refreshing once
                // the command is gone.
                Clear("the seeitems command was turned off in the settings");
                ConsoleCommands.Remove(Name, s_command);
                // Read after Remove but before the field is nulled, so the removal is logged only
                // when a command had actually been registered.
                bool was = s_command != null;
                s_command = null;
                State = "not added: turned off in the settings";
                if (was)
                {
                    FileLog.Setup(TuneupsPlugin.Log, "Console command seeitems removed (turned off in the settings).");
                }
            }
            catch (Exception e)
            {
                TuneupsPlugin.Log?.LogWarning("Console command seeitems: " + e.Message + "; it isn't there.");
                // Any half-registered command is removed so that a failure never leaves it behind.
                // Any error from this removal is ignored.
                try { ConsoleCommands.Remove(Name, s_command); } catch { }
                s_command = null;
                State = "not added: an error (" + e.Message + ")";
            }
        }

        internal static List<ItemDrop> Instances()
        {
            // The field is kept only if it is static and typed exactly List<ItemDrop>. Otherwise
            // the cache stays null, the lookup is retried on the next call, and the method returns
            // null, as it does when the list itself is null.
            if (s_instancesField == null)
            {
                FieldInfo f = AccessTools.Field(typeof(ItemDrop), "s_instances");
                s_instancesField = (f != null && f.IsStatic && f.FieldType == typeof(List<ItemDrop>)) ? f : null;
            }
            return s_instancesField?.GetValue(null) as List<ItemDrop>;
        }

        // Every kind of item the game knows, as (prefab name, shown name), both normalised. Built
        // once per ObjectDB.
        private static List<KeyValuePair<string, string>> Known()
        {
            // With no ObjectDB, the last-built list is returned, or an empty one, and nothing is
            // cached.
            ObjectDB o = ObjectDB.instance;
            if (o == null)
            {
                return s_known ?? new List<KeyValuePair<string, string>>();
            }

            // The object casts compare plain references, so the cache counts as fresh only for the
            // very same ObjectDB instance, bypassing Unity's overloaded equality.
            if (s_known != null && (object)s_knownFrom == (object)o) return s_known;

            var texts = new List<KeyValuePair<string, string>>();
            var prefabs = new List<string>();
            // Entries without an ItemDrop or its shared data are skipped. texts keeps normalised
            // names for matching, and prefabs keeps the raw names for tab completion.
            foreach (GameObject g in o.m_items)
            {
                if (g == null) continue;
                ItemDrop d = g.GetComponent<ItemDrop>();
                if (d == null || d.m_itemData?.m_shared == null) continue;

                texts.Add(new KeyValuePair<string, string>(SeeCreatures.Norm(g.name),
                    SeeCreatures.Norm(SeeCreatures.Shown(d.m_itemData.m_shared.m_name))));
                prefabs.Add(g.name);
            }

            // Only the completion list is sorted, case-insensitively. texts keeps the ObjectDB
            // order.
            prefabs.Sort(StringComparer.OrdinalIgnoreCase);

            s_known = texts;
            s_knownPrefabs = prefabs;
            s_knownFrom = o;
            TuneupsPlugin.Log?.LogInfo("seeitems: " + texts.Count.ToString() + " kinds of item known, for names and tab completion.");
            return texts;
        }

        /// <summary>
        /// A substring test against both the prefab and the shown name. For example, "iron" counts
        /// as known if any item's prefab or shown name contains "iron". An empty name is never
        /// known.
        /// </summary>
        internal static bool IsKnown(string n)
        {
            if (n.Length == 0) return false;
            foreach (KeyValuePair<string, string> d in Known())
            {
                if (d.Key.Contains(n) || d.Value.Contains(n))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// "off" and "all" come first. Any failure while building the item list is swallowed, so
        /// completion still offers those two words.
        /// </summary>
        private static List<string> TabOptions()
        {
            var list = new List<string> { "off", "all" };

            try
            {
                Known();
                if (s_knownPrefabs != null) list.AddRange(s_knownPrefabs);
            }
            catch { }
            return list;
        }

        private static string ShownName(ItemDrop item) => SeeCreatures.StripTags(SeeCreatures.Shown(item.m_itemData.m_shared.m_name));

        /// <summary>
        /// For example, ("Wood", 12, 7.6f) gives "Wood ×12  8 m". A stack of 1 shows no count, and
        /// metres are rounded to the nearest whole number.
        /// </summary>
        internal static string LabelText(string name, int stack, float metres)
        {
            return name + (stack > 1 ? " ×" + stack.ToString() : "") + "  " + Mathf.RoundToInt(metres).ToString() + " m";
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            Terminal term = args != null ? args.Context : null;
            try
            {
                Player me = Player.m_localPlayer;
                // The configured default radius, used when the arguments give none.
                float fallback = DevCommands.Radius != null ? DevCommands.Radius.Value : DevCommands.DefaultRadius;
                bool objects = SeeObjects.On();

                if (!ParseArgs(args != null ? args.Args : null, fallback, objects, out List<string> names, out List<string> shown, out float radius, out bool clear, out string error))
                {
                    term?.AddString("seeitems: " + error + ". Usage: " + Usage);
                    return;
                }

                // "off" is handled before the player check, so markers can be cleared without a
                // character loaded.
                if (clear)
                {
                    bool had = s_names.Count > 0;
                    string was = s_asked;
                    Clear("you cleared it");
                    term?.AddString(had ? "seeitems: markers cleared (were on " + was + ")." : "seeitems: nothing was marked. Usage: " + Usage);
                    return;
                }

                if (me == null)
                {
                    term?.AddString("seeitems: no character (load a world first).");
                    return;
                }
                if (Instances() == null)
                {
                    term?.AddString("seeitems: the game's list of items lying in the world wasn't found.");
                    return;
                }

                bool all = SeeCreatures.IsAll(names);

                // Before the clearing, so it says what it replaced
                string replaced = s_names.Count > 0 ? s_asked : null;
                // A null reason clears silently: the old markers and the pool are destroyed and
                // the old names dropped before the new search is stored.
                Clear(null);
                if (all)
                {
                    s_names.Add("all");
                    s_asked = "every item";
                }
                else
                {
                    s_names.AddRange(names);
                    s_asked = string.Join(", ", shown.ToArray());
                }
                s_all = all;
                s_radius = radius;

                // These per-search counters reset, so the new search logs its count changes and
                // its marker-cap note afresh.
                s_lastCount = -1;
                s_countLogs = 0;
                s_capTold = false;

                DevCommands.Runner();

                // Started before Refresh, which checks SeeObjects.Active and then includes objects
                // in the counts and markers.
                if (SeeObjects.Wanted(objects, all))
                {
                    SeeObjects.Start(s_names, s_asked, radius, me.transform.position);
                }

                // Runs at once rather than waiting for Tick, so the Summary below reflects the new
                // search.
                Refresh();
                s_nextRefresh = Time.time + RefreshSeconds;

                string said = Summary(me.transform.position);
                // The unknown-name warnings are skipped for "all" and while no item list exists,
                // so no name is reported as unknown before the item database is loaded. The search
                // still runs with unknown names.
                if (!all && Known().Count > 0)
                {
                    foreach (string u in names)
                    {
                        if (objects ? !IsKnownAny(u) : !IsKnown(u))
                        {
                            said += objects
                                ? " No item or object this game knows is called anything like '" + u + "'."
                                : " No item this game knows is called anything like '" + u + "'.";
                        }
                    }
                }

                // The note about the replaced search is added only when its text differs from the
                // new one.
                if (replaced != null && replaced != s_asked) said += " (Replaces " + replaced + ".)";
                term?.AddString(said);

                if (s_logs++ < 60)
                {
                    TuneupsPlugin.Log?.LogInfo("seeitems: asked '" + args.FullLine + "' -> " + (all ? "every item (all)" : string.Join(" | ", names.ToArray())) + "; " + said);
                }
                if (SeeObjects.Active) SeeObjects.LogSearch(args.FullLine ?? "");
            }
            catch (Exception e)
            {
                term?.AddString("seeitems: " + e.Message);
                TuneupsPlugin.Log?.LogWarning("seeitems: " + e?.ToString());
            }
        }

        private static bool IsKnownAny(string n) => IsKnown(n) || SeeObjects.IsKnown(n);

        // off, all, or names, and a radius. A search for everything is kept to 500 m.
        internal static bool ParseArgs(string[] args, float fallback, bool objects, out List<string> names,
            out List<string> shown, out float radius, out bool clear, out string error)
        {
            // With objects on, names are accepted if they match an item or an object, and
            // SeeObjects' radius limit applies. An "all" search is then capped to
            // DevCommands.MaxRadius even if that is smaller than the objects limit.
            bool ok = SeeCreatures.Parse(args, fallback, objects ? new Func<string, bool>(IsKnownAny) : IsKnown, objects ? SeeObjects.MaxRadius : DevCommands.MaxRadius,
                out names, out shown, out radius, out clear, out error);

            if (ok && SeeCreatures.IsAll(names)) radius = Mathf.Min(radius, DevCommands.MaxRadius);
            return ok;
        }

        private static string Summary(Vector3 me)
        {
            if (SeeObjects.Active) return SummaryWithObjects(me);

            // s_found is sorted nearest first by Refresh, so s_found[0] below is the nearest pile.
            int found = s_found.Count;
            if (found == 0)
            {
                return "seeitems: no " + s_asked + " lying within " + DevCommands.Metres(s_radius) + " right now (only items loaded around you count). Markers appear when one comes near, until seeitems off.";
            }

            // Per kind rather than per pile
            var by = new Dictionary<string, int[]>();
            var shownOrder = new List<string>();
            foreach (KeyValuePair<ItemDrop, float> kv in s_found)
            {
                string n = ShownName(kv.Key);
                // Falls back to the prefab name when the shown name normalises to nothing. Piles
                // are grouped under whichever name results.
                if (SeeCreatures.Norm(n).Length == 0) n = Utils.GetPrefabName(kv.Key.gameObject);
                if (!by.TryGetValue(n, out int[] c)) { by[n] = c = new int[2]; shownOrder.Add(n); }
                // c[0] counts piles and c[1] counts items. For example, piles of 10 and 5 give
                // "Wood 15 in 2 piles", and a single pile omits the " in … piles" part.
                c[0]++;
                c[1] += Math.Max(1, kv.Key.m_itemData.m_stack);
            }
            var parts = new List<string>();
            foreach (string n in shownOrder)
            {
                parts.Add(n + " " + by[n][1].ToString() + (by[n][0] > 1 ? " in " + by[n][0].ToString() + " piles" : ""));
            }

            ItemDrop best = s_found[0].Key;
            Vector3 bp = best.transform.position;
            float dy = bp.y - me.y;
            // The height difference is added only when it is at least 3 m, stated as below or
            // above the player.
            string nearest = ShownName(best) + (best.m_itemData.m_stack > 1 ? " ×" + best.m_itemData.m_stack.ToString() : "") + ", " + DevCommands.Metres(Vector3.Distance(me, bp)) + " " +
                SeeCreatures.Compass(me, bp) + (Math.Abs(dy) >= 3f ? ", " + DevCommands.Metres(Math.Abs(dy)) + (dy < 0f ? " below" : " above") : "");

            return "seeitems: " + s_asked + " within " + DevCommands.Metres(s_radius) + ": found " + found.ToString() + " (" + s_total.ToString() + " items in all): " + string.Join(", ", parts.ToArray()) +
                (found > MostMarkers ? " (the " + MostMarkers.ToString() + " nearest are marked)" : "") + ". Nearest: " + nearest + ".";
        }

        private static string SummaryWithObjects(Vector3 me)
        {
            // Works like Summary, but also reports the objects and chest contents found by
            // SeeObjects.
            int looseN = s_found.Count;

            string search = s_asked + " within " + DevCommands.Metres(s_radius);

            if (looseN == 0 && SeeObjects.Total == 0)
            {
                return "seeitems: no " + search + " right now, loose, as an object or in a chest (" + SeeObjects.Scope() + "). Markers appear when one comes near, until seeitems off.";
            }

            var looseBy = new Dictionary<string, int[]>();
            var looseShown = new List<string>();
            foreach (KeyValuePair<ItemDrop, float> kv in s_found)
            {
                string n = ShownName(kv.Key);
                if (SeeCreatures.Norm(n).Length == 0) n = Utils.GetPrefabName(kv.Key.gameObject);
                if (!looseBy.TryGetValue(n, out int[] c)) { looseBy[n] = c = new int[2]; looseShown.Add(n); }
                c[0]++;
                c[1] += Math.Max(1, kv.Key.m_itemData.m_stack);
            }

            var looseParts = new List<string>();
            foreach (string n in looseShown)
            {
                looseParts.Add(n + " " + looseBy[n][1].ToString() + (looseBy[n][0] > 1 ? " in " + looseBy[n][0].ToString() + " piles" : ""));
            }
            string detail = looseN == 0 ? "no loose items loaded" : looseN.ToString() + " loose piles loaded (" +
                s_total.ToString() + " items: " + string.Join(", ", looseParts.ToArray()) + ")";
            if (SeeObjects.UnloadedItems > 0)
            {
                detail = detail + ", " + SeeObjects.UnloadedItems.ToString() + " loose piles not loaded";
            }

            int found = looseN + SeeObjects.Total;

            string nearest;
            // Both sides compare squared distances, so the nearer of the first loose pile and the
            // first object wins. A tie goes to the loose pile.
            if (looseN > 0 && (SeeObjects.Hits.Count == 0 || s_found[0].Value <= SeeObjects.Hits[0].D2))
            {
                ItemDrop d = s_found[0].Key;
                Vector3 p = d.transform.position;
                float dy = p.y - me.y;
                nearest = ShownName(d) + (d.m_itemData.m_stack > 1 ? " ×" + d.m_itemData.m_stack.ToString() : "") + ", " + DevCommands.Metres(Vector3.Distance(me, p)) + " " + SeeCreatures.Compass(me, p) +
                    (Math.Abs(dy) >= 3f ? ", " + DevCommands.Metres(Math.Abs(dy)) + (dy < 0f ? " below" : " above") : "");
            }
            else
            {
                nearest = SeeObjects.Nearest(SeeObjects.Hits[0], me);
            }

            return "seeitems: " + search + ": " + detail + "; " + SeeObjects.ObjectsPart() + "; " + SeeObjects.HoldsPart() +
                (found > MostMarkers ? " (the " + MostMarkers.ToString() + " nearest are marked)" : "") + ". Nearest: " + nearest + "." +
                (SeeObjects.Host ? "" : " Only what your game has loaded counts (you joined another player's world; the host's game finds the rest).");
        }

        // Of the nearest `most`, how many are loose piles and how many objects, both lists sorted
        // nearest first.
        internal static int Share(List<KeyValuePair<ItemDrop, float>> items,
            List<SeeObjects.Hit> objects, int most, out int objectsTaken)
        {
            // A merge over two lists sorted by squared distance, taking the nearer head each step
            // until most are taken or both lists run out. Ties go to loose piles. For example,
            // items [4, 25], objects [9, 16] and most 3 take 4, then 9, then 16, so it returns 1
            // with objectsTaken 2.
            int i = 0, o = 0;
            while (i + o < most && (i < items.Count || o < objects.Count))
            {
                if (o >= objects.Count || i < items.Count && items[i].Value <= objects[o].D2) i++;
                else o++;
            }
            objectsTaken = o;
            return i;
        }

        internal static void Tick()
        {
            // With no search running there is nothing to refresh.
            if (s_names.Count == 0) return;

            // The scene is gone after logging out, so the search and its markers are cleared.
            if (ZNetScene.instance == null)
            {
                Clear("you logged out");
                return;
            }
            // The host's sweep of the saved world goes on a slice a frame and starts again every few seconds.
            SeeObjects.Tick();

            // The refresh is throttled to RefreshSeconds and waits while there is no player.
            if (Player.m_localPlayer == null || Time.time < s_nextRefresh)
            {
                return;
            }
            s_nextRefresh = Time.time + RefreshSeconds;
            Refresh();
        }

        private static bool Matches(ItemDrop item)
        {
            if (s_matches.TryGetValue(item, out bool m)) return m;
            // Pieces never match. Otherwise the normalised prefab name and shown name are tested
            // against the names. The result is cached even when false, so an item's verdict holds
            // until Clear or Forget.
            m = !item.IsPiece()
                && (s_all || SeeCreatures.NameMatches(s_names, SeeCreatures.Norm(Utils.GetPrefabName(item.gameObject)),
                    SeeCreatures.Norm(SeeCreatures.Shown(item.m_itemData.m_shared.m_name)), ""));
            s_matches[item] = m;
            // One GetComponent per item that first comes into range, not one every half second
            if (m)
            {
                Fish f = item.GetComponent<Fish>();
                if (f != null) s_fish[item] = f;
            }
            return m;
        }

        private static void Refresh()
        {
            Player me = Player.m_localPlayer;
            List<ItemDrop> loose = Instances();
            if (me == null || loose == null) return;

            Vector3 pos = me.transform.position;
            // Squared distances are compared, which avoids a square root per item. For example,
            // radius 50 gives r2 2500, so an item 40 m away (d 1600) is in range.
            float r2 = s_radius * s_radius;

            s_found.Clear();
            s_total = 0;

            foreach (ItemDrop item in loose)
            {
                if (item == null || item.m_itemData?.m_shared == null) continue;
                float d = (item.transform.position - pos).sqrMagnitude;

                if (d > r2 || !Matches(item)) continue;

                // A fish still swimming is not an item lying about
                if (s_fish.TryGetValue(item, out Fish fish) && fish != null && !fish.IsOutOfWater())
                {
                    continue;
                }

                // Inactive objects are skipped, so only visible items count.
                if (!item.gameObject.activeInHierarchy) continue;

                s_found.Add(new KeyValuePair<ItemDrop, float>(item, d));
                s_total += Math.Max(1, item.m_itemData.m_stack);
            }

            // nearest first, the same order the markers are laid down in
            s_found.Sort((a, b) => a.Value.CompareTo(b.Value));
            bool objects = SeeObjects.Active;
            if (objects) SeeObjects.Refresh(pos);

            int count = s_found.Count + (objects ? SeeObjects.Total : 0);
            // The note about more matches than markers is logged once per search, and at most 10
            // times in all.
            if (count > MostMarkers && !s_capTold)
            {
                s_capTold = true;
                if (s_capLogs++ < 10)
                {
                    TuneupsPlugin.Log?.LogInfo("seeitems: " + count.ToString() + (objects ? " piles and objects for " : " piles of ") + s_asked + " within " + DevCommands.Metres(s_radius) + "; only the " + MostMarkers.ToString() + " nearest are marked.");
                }
            }

            s_stamp++;
            int objectsTaken = 0;
            // Without objects the nearest MostMarkers loose piles are marked. With objects, Share
            // splits the cap between piles and objects.
            int looseTaken = objects ? Share(s_found, SeeObjects.Hits, MostMarkers, out objectsTaken) : Math.Min(s_found.Count, MostMarkers);
            for (int i = 0; i < looseTaken; i++)
            {
                ItemDrop item = s_found[i].Key;
                if (!s_marked.TryGetValue(item, out SeeCreatures.Marker m))
                {
                    m = Take();
                    // When no marker can be made, laying stops, and the remaining piles go
                    // unmarked this round.
                    if (m == null) break;
                    m.Item = item;
                    s_marked[item] = m;
                }
                m.Stamp = s_stamp;
                string text = LabelText(ShownName(item), item.m_itemData.m_stack, Mathf.Sqrt(s_found[i].Value));
                // The label text is written only when it has changed, which spares re-setting
                // every label each refresh.
                if (m.Text != null && text != m.Shown)
                {
                    m.Text.text = text;
                    m.Shown = text;
                }
            }

            // The markers not laid down this time come off
            s_gone.Clear();
            foreach (KeyValuePair<ItemDrop, SeeCreatures.Marker> kv in s_marked)
            {
                if (kv.Value.Stamp != s_stamp) s_gone.Add(kv.Key);
            }
            foreach (ItemDrop item in s_gone)
            {
                Release(item);
            }

            // Runs after the unwanted loose markers are back in the pool, so SeeObjects can draw
            // from it.
            if (objects) SeeObjects.Mark(objectsTaken, s_stamp);

            // Forget what was judged about items that are gone, once there are many
            if (s_matches.Count > 2048)
            {
                s_gone.Clear();
                foreach (ItemDrop item in s_matches.Keys)
                {
                    // Unity's equality reports destroyed objects as null, so this picks out
                    // entries whose items no longer exist.
                    if (item == null) s_gone.Add(item);
                }
                foreach (ItemDrop item in s_gone)
                {
                    s_matches.Remove(item);
                    s_fish.Remove(item);
                }
            }

            if (s_found.Count != s_lastCount)
            {
                // The first refresh of a search only records the count. Later changes are logged
                // at most 10 times per search.
                if (s_lastCount >= 0 && s_countLogs++ < 10)
                {
                    TuneupsPlugin.Log?.LogInfo("seeitems: found " + s_found.Count.ToString() + " piles of " + s_asked + " within " + DevCommands.Metres(s_radius) + " now (was " + s_lastCount.ToString() + ").");
                }
                s_lastCount = s_found.Count;
            }
        }

        // Every frame: the markers follow their items and face the camera, and the labels go where
        // the items are on screen.
        internal static void Follow()
        {
            // The object markers first, so a search finding only objects has them placed too.
            SeeObjects.Follow();
            // Nothing more to do when no loose item is marked.
            if (s_marked.Count == 0) return;

            Camera cam = Utils.GetMainCamera();
            s_gone.Clear();
            foreach (KeyValuePair<ItemDrop, SeeCreatures.Marker> kv in s_marked)
            {
                ItemDrop item = kv.Key;
                SeeCreatures.Marker m = kv.Value;
                if (item == null)
                {
                    s_gone.Add(item);
                }
                else if (cam == null)
                {
                    // Without a camera, labels are hidden and the orbs stay where they were.
                    if (m.Label != null && m.Label.activeSelf) m.Label.SetActive(false);
                }
                else
                {
                    Vector3 at = item.transform.position + Vector3.up * 0.3f;
                    float dist = Vector3.Distance(cam.transform.position, at);
                    // The orb grows with distance so it stays readable, never going below 0.12.
                    // For example, 20 m gives 0.4, while 5 m gives 0.1, which becomes 0.12.
                    float size = Math.Max(0.12f, dist * 0.02f);
                    Vector3 orbAt = at + Vector3.up * (0.25f + size * 0.5f);
                    if (m.OrbT != null)
                    {
                        m.OrbT.position = orbAt;
                        m.OrbT.rotation = cam.transform.rotation;
                        m.OrbT.localScale = new Vector3(size, size, size);
                    }
                    if (m.Label != null)
                    {
                        Vector3 screen = Utils.WorldToScreenPointScaled(cam, orbAt + Vector3.up * (size * 0.55f));
                        // A negative z means the point is behind the camera, so the label is
                        // hidden rather than drawn mirrored.
                        bool inFront = screen.z > 0f;
                        if (m.Label.activeSelf != inFront) m.Label.SetActive(inFront);
                        if (inFront) m.LabelT.position = screen;
                    }
                }
            }
            // Destroyed items are released after the loop, because s_marked can't change while it
            // is being enumerated.
            foreach (ItemDrop item in s_gone)
            {
                Release(item);
            }
        }

        internal static void TickFailed(Exception e)
        {
            // At most 5 warnings are logged, so a failure that repeats every tick doesn't flood
            // the log.
            if (s_errors++ < 5)
            {
                TuneupsPlugin.Log?.LogWarning("seeitems: " + e.Message);
            }
        }

        /// <summary>
        /// Hands other code a marker from this pool, built or reused the same way Take does it.
        /// </summary>
        internal static SeeCreatures.Marker TakeMarker() => Take();

        // A marker back into the pool, hidden.
        internal static void Recycle(SeeCreatures.Marker m)
        {
            // The borrower's View is cleared and the marker hidden. A marker with neither orb nor
            // label is dropped instead of pooled.
            if (m == null) return;
            m.View = null;
            m.Shown = "";
            if (m.Orb != null) m.Orb.SetActive(false);
            if (m.Label != null) m.Label.SetActive(false);
            if (m.Orb != null || m.Label != null) s_pool.Push(m);
        }

        private static void Release(ItemDrop item)
        {
            // The object cast lets a destroyed item, which Unity's equality reports as null, still
            // be looked up and removed. Only a true null stops here.
            if ((object)item == null) return;
            if (!s_marked.TryGetValue(item, out SeeCreatures.Marker m)) return;

            s_marked.Remove(item);
            m.Item = null;
            m.Shown = "";
            if (m.Orb != null) m.Orb.SetActive(false);
            if (m.Label != null) m.Label.SetActive(false);
            if (m.Orb != null || m.Label != null) s_pool.Push(m);
        }

        internal static void Clear(string why)
        {
            // Unlike Release, this destroys every marker, pooled ones included, and empties every
            // cache. It logs only when a search or markers existed and a reason was given.
            bool had = s_names.Count > 0 || s_marked.Count > 0;
            SeeObjects.Clear();
            foreach (SeeCreatures.Marker m in s_marked.Values)
            {
                SeeCreatures.Destroy(m);
            }
            while (s_pool.Count > 0)
            {
                SeeCreatures.Destroy(s_pool.Pop());
            }
            s_marked.Clear();
            s_matches.Clear();
            s_fish.Clear();
            s_found.Clear();

            if (had && why != null && s_logs++ < 60)
            {
                TuneupsPlugin.Log?.LogInfo("seeitems: markers cleared (" + why + ")" + (s_asked.Length > 0 ? ", were on " + s_asked : "") + ".");
            }
            s_names.Clear();
            s_asked = "";
            s_lastCount = -1;
            s_all = false;
        }

        // When the markers are already gone with the scene: nothing to destroy, only to forget.
        internal static void Forget(string why)
        {
            // Drops the references without destroying anything, pool included, because the objects
            // went with the scene.
            SeeObjects.Forget();
            s_marked.Clear();
            s_pool.Clear();
            s_matches.Clear();
            s_fish.Clear();
            s_found.Clear();

            if (s_names.Count > 0 && s_logs++ < 60)
            {
                TuneupsPlugin.Log?.LogInfo("seeitems: markers gone (" + why + "), were on " + s_asked + ".");
            }
            s_names.Clear();
            s_asked = "";
            s_lastCount = -1;
            s_all = false;
        }

        internal static void ColorChanged()
        {
            // Marker texts in s_marked and the pool are recoloured one by one.
            Color colour = Colour();
            // Orbs share one material, so this recolours them all. The label texts are set one by
            // one, pooled ones and those lent to SeeObjects included.
            if (s_material != null) s_material.color = colour;
            foreach (SeeCreatures.Marker m in s_marked.Values)
            {
                if (m.Text != null) m.Text.color = colour;
            }
            foreach (SeeCreatures.Marker m in s_pool)
            {
                if (m.Text != null) m.Text.color = colour;
            }
            SeeObjects.Recolour(colour);
        }

        /// <summary>
        /// The configured item colour, or the default when no setting exists.
        /// </summary>
        private static Color Colour() => DevCommands.ItemColor == null
            ? DevCommands.DefaultItemColor
            : DevCommands.ItemColor.Value;

        private static SeeCreatures.Marker Take()
        {
            // A new marker is built only when the pool is empty. The shared material is created on
            // the first build.
            bool spawned = s_pool.Count == 0;
            if (spawned && s_material == null)
            {
                s_material = SeeCreatures.MakeMaterial("sylero_tuneups_seeitems", Colour(), Name, ref s_lookTold);
            }
            SeeCreatures.Marker m = spawned ? SeeCreatures.Make(s_material, Colour(), "sylero_tuneups_seeitems_marker") : s_pool.Pop();
            // The build can fail, and then null goes back to the caller.
            if (m == null) return null;

            if (m.Orb != null) m.Orb.SetActive(true);
            // A pooled marker that has no label gets one added.
            if (m.Label == null && !spawned)
            {
                SeeCreatures.AddLabel(m, Colour());
            }
            // The label starts hidden, and Follow shows it once it has a position in front of the
            // camera.
            if (m.Label != null) m.Label.SetActive(false);
            return m;
        }
    }
}
