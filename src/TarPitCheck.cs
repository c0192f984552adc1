/*
 * Writes diagnostics about tar-type LiquidVolume instances to the log by adding Harmony postfixes
 * to the game's LiquidVolume: UpdateHeights is always patched, and Awake and Load are patched when
 * found. Apply drives on and off. TurnOn first binds the private-field accessors through Find,
 * then patches. TurnOff clears Active and removes only this class's postfixes. Each postfix
 * ignores non-tar volumes, then gets or creates a Pit record keyed by instance id, so the Load and
 * Awake hooks can leave counts and times that later height-update lines report. Height updates
 * write either five full lines or a throttled summary line, and every failure ends in Warn, which
 * is capped, rather than in an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

// Tune-ups, one setting: a diagnostic for tar pits (LiquidVolume) that look drained. When it is on, it writes
// what each tar pit finds under it to the log file (LogOutput.log) only. Nothing in the game changes.
//
// The first FullUpdates height updates of the first FullPits tar pits are written in full: the pit's own
// numbers, what its rays hit, what is really under it, the terrain there and what it looks like. After that,
// each pit writes one short line at most every SummaryEvery seconds. A line that fails logs a warning, and the
// pit goes on working.
namespace Tuneups
{
    /// <summary>
    /// All state is static and lasts the whole session. TurnOff resets none of the counters, caps
    /// or the pit dictionary, so turning the check off and on again keeps the caps already used up.
    /// </summary>
    internal static class TarPitCheck
    {
        internal const string Section = "99 - Diagnostics";
        internal const string Key = "Tar pit check";

        internal const string Description =
            "Writes what each tar pit finds under it to the log file (LogOutput.log), to track down tar pits " +
            "that look drained. For each tar pit its first three checks are written out in full (for up to 8 " +
            "tar pits a session): how much tar it holds, where its floor is, what is really under it and what " +
            "it looks like. After that, one short line per loaded tar pit each minute. Nothing in the game " +
            "changes, nothing goes to the console and nothing is sent to other players. Off: nothing is " +
            "written. Can be turned on and off while you play. Each player's own setting.";

        /// <summary>
        /// Filled by Bind with a default of true.
        /// </summary>
        internal static ConfigEntry<bool> Setting;

        // The liquid type of tar. Only pits of this type are looked at.
        internal const int TarType = 1;

        /// <summary>
        /// Starts the awake, full, summary and warning lines, but not the on and unpatch info
        /// lines, which spell out their own text.
        /// </summary>
        internal const string Prefix = "Tar pit check: ";

        // How many height updates of each pit are written out in full, and how many pits get the full
        // treatment this session.
        internal const int FullUpdates = 3;
        /// <summary>
        /// Counted by WrittenFull. Pits are picked in the order of their first height update after
        /// the check is on.
        /// </summary>
        internal const int FullPits = 8;

        // How often a pit writes its short line, for as long as it lives.
        internal const float SummaryEvery = 60f;

        // Caps on the Awake lines and the summary lines written per session.
        internal const int MaxAwakeLines = 40;
        /// <summary>
        /// A single cap for the session, shared by every pit, not a cap per pit.
        /// </summary>
        internal const int MaxSummaryLines = 2000;

        /// <summary>
        /// Set only by TurnOn after every patch is in, and cleared by TurnOff. Apply compares
        /// against it, so a repeated Apply(true) does not patch twice.
        /// </summary>
        internal static bool Active { get; private set; }

        /// <summary>
        /// Goes up once for each new entry GetPit makes. A pruned pit is already destroyed, so it
        /// is never counted twice.
        /// </summary>
        internal static int Seen;       // pits seen this session
        /// <summary>
        /// Counts pits chosen for full output, not lines written.
        /// </summary>
        internal static int WrittenFull;

        // Accessors for the private fields of the game's LiquidVolume that the checks read, bound by name.
        internal static AccessTools.FieldRef<LiquidVolume, List<float>> s_heights;
        internal static AccessTools.FieldRef<LiquidVolume, List<float>> s_depths;
        internal static AccessTools.FieldRef<LiquidVolume, int> s_width;
        internal static AccessTools.FieldRef<LiquidVolume, float> s_scale;
        internal static AccessTools.FieldRef<LiquidVolume, float> s_maxDepth;
        internal static AccessTools.FieldRef<LiquidVolume, LayerMask> s_groundLayer;
        internal static AccessTools.FieldRef<LiquidVolume, ZNetView> s_nview;
        internal static AccessTools.FieldRef<LiquidVolume, Mesh> s_mesh;
        internal static AccessTools.FieldRef<LiquidVolume, bool> s_haveHeights;
        internal static AccessTools.FieldRef<LiquidVolume, LiquidType> s_type;
        internal static AccessTools.FieldRef<LiquidVolume, Vector3> s_maxVertex;
        /// <summary>
        /// Bound on first use in HeightmapCollider. s_triedHmCollider makes sure the bind is tried
        /// only once, so a missing field warns once and afterwards only reports "field not found".
        /// </summary>
        private static AccessTools.FieldRef<Heightmap, MeshCollider> s_hmCollider;
        private static bool s_triedHmCollider;

        /// <summary>
        /// Only s_updateHeights is required. s_awake and s_load may be left null by Find, and every
        /// use checks for that.
        /// </summary>
        private static MethodInfo s_updateHeights;
        private static MethodInfo s_awake;
        private static MethodInfo s_load;

        /// <summary>
        /// Counts the warnings given so far toward Warn's limit of three.
        /// </summary>
        private static int s_warns;
        private static int s_awakeLines;
        private static int s_summaryLines;

        // The pits seen this session, by instance id. Destroyed ones are pruned once there are more than 256.
        private static readonly Dictionary<int, Pit> s_pits = new Dictionary<int, Pit>();
        /// <summary>
        /// Gives each pit a short sequential id (1, 2, 3, ...) for the log lines, separate from
        /// Unity's instance id that keys s_pits.
        /// </summary>
        private static int s_nextId;

        /// <summary>
        /// Per-volume record shared by the three postfixes: Load fills Loads and LastLoadVolume,
        /// Awake fills AwakeTime, and height updates use Updates, Full and NextSummary.
        /// </summary>
        internal class Pit
        {
            internal int Id;
            internal int Updates;
            internal int Loads;
            /// <summary>
            /// Decided on the pit's first height update, and true only while fewer than FullPits
            /// pits have been chosen.
            /// </summary>
            internal bool Full;
            /// <summary>
            /// Time.time at or after which the next summary line may be written.
            /// </summary>
            internal float NextSummary;
            /// <summary>
            /// -1 means the Awake postfix never ran for this pit. PitLine then prints "Awake not
            /// seen".
            /// </summary>
            internal float AwakeTime = -1f;
            internal float LastLoadVolume = -1f;   // m^3 after the last load, -1 = not loaded this session
            internal LiquidVolume Lv;
        }

        /// <summary>
        /// Sorts RaycastAll results nearest first, because Unity returns them in no guaranteed
        /// order.
        /// </summary>
        private class ByDistance : IComparer<RaycastHit>
        {
            public int Compare(RaycastHit x, RaycastHit y)
            {
                return x.distance.CompareTo(y.distance);
            }
        }

        // Shown as the status while the check is off.
        internal static string State = "off: not set up yet";

        /// <summary>
        /// Stores the entry in Setting as well as returning it.
        /// </summary>
        internal static ConfigEntry<bool> Bind(ConfigFile config)
        {
            Setting = config.Bind(Section, Key, true, Description);
            return Setting;
        }

        /// <summary>
        /// While off it returns State, which holds the reason last set by Apply, TurnOn or TurnOff.
        /// </summary>
        internal static string Status()
        {
            if (!Active) return State;
            return "on, to LogOutput.log only (" + Seen + " tar pits seen, " + WrittenFull + " written in " + "full this session)";
        }

        /// <summary>
        /// Only real transitions act: on while on does nothing, and off while off only refreshes
        /// State.
        /// </summary>
        internal static void Apply(bool on)
        {
            try
            {
                if (on && !Active) TurnOn();
                else if (!on && Active) TurnOff("turned off in the settings");
                else if (!on) State = "off: turned off in the settings";
            }
            catch (Exception e)
            {
                // If TurnOn throws after some patches were applied, TurnOff still removes whatever
                // was found. It does not look at Active, and its own failures are swallowed, so
                // Apply never throws.
                Warn("set-up: " + e.Message + "; nothing is written");
                try { TurnOff("an error (" + e.Message + ")"); } catch { }
            }
        }

        // Binds the accessors to the game's LiquidVolume fields and finds the methods to patch. true when
        // they are all there.
        internal static bool Find(out string why)
        {
            // why stays null on success, and Find returns true only with every field bound and
            // UpdateHeights found.
            why = null;
            try
            {
                // FieldRefAccess throws when a field is missing or has another type, and the catch
                // turns that into the reason text. A single bad field stops the whole check.
                s_heights = AccessTools.FieldRefAccess<LiquidVolume, List<float>>("m_heights");
                s_depths = AccessTools.FieldRefAccess<LiquidVolume, List<float>>("m_depths");
                s_width = AccessTools.FieldRefAccess<LiquidVolume, int>("m_width");
                s_scale = AccessTools.FieldRefAccess<LiquidVolume, float>("m_scale");
                s_maxDepth = AccessTools.FieldRefAccess<LiquidVolume, float>("m_maxDepth");
                s_groundLayer = AccessTools.FieldRefAccess<LiquidVolume, LayerMask>("m_groundLayer");
                s_nview = AccessTools.FieldRefAccess<LiquidVolume, ZNetView>("m_nview");
                s_mesh = AccessTools.FieldRefAccess<LiquidVolume, Mesh>("m_mesh");
                s_haveHeights = AccessTools.FieldRefAccess<LiquidVolume, bool>("m_haveHeights");
                s_type = AccessTools.FieldRefAccess<LiquidVolume, LiquidType>("m_liquidType");
                s_maxVertex = AccessTools.FieldRefAccess<LiquidVolume, Vector3>("m_maxVertex");
            }
            catch (Exception e)
            {
                why = "the game's LiquidVolume fields aren't the ones this was made for (" + e.Message + ")"; return false;
            }
            // DeclaredMethod returns null instead of throwing, and Type.EmptyTypes limits the
            // match to parameterless overloads. Only a missing UpdateHeights stops the check; a
            // missing Awake or Load just drops those lines.
            s_updateHeights = AccessTools.DeclaredMethod(typeof(LiquidVolume), "UpdateHeights", Type.EmptyTypes);
            s_awake = AccessTools.DeclaredMethod(typeof(LiquidVolume), "Awake", Type.EmptyTypes);
            s_load = AccessTools.DeclaredMethod(typeof(LiquidVolume), "Load", Type.EmptyTypes);
            if (s_updateHeights == null) { why = "the game's LiquidVolume.UpdateHeights isn't there"; return false; }
            return true;
        }

        /// <summary>
        /// Find runs before any patch, so nothing is patched unless every field is bound. Postfixes
        /// are looked up by method name, so renaming AfterUpdateHeights, AfterAwake or AfterLoad
        /// breaks the patching. Harmony fills their __instance parameter with the patched volume.
        /// </summary>
        private static void TurnOn()
        {
            string why;
            if (!Find(out why)) { State = "off: " + why; FileLog.Info(TuneupsPlugin.Log, "Tar pit check not used: " + why + "."); return; }
            TuneupsPlugin.Harmony.Patch(s_updateHeights, postfix: new HarmonyMethod(AccessTools.Method(typeof(TarPitCheck), "AfterUpdateHeights")));
            if (s_awake != null) TuneupsPlugin.Harmony.Patch(s_awake, postfix: new HarmonyMethod(AccessTools.Method(typeof(TarPitCheck), "AfterAwake")));
            if (s_load != null) TuneupsPlugin.Harmony.Patch(s_load, postfix: new HarmonyMethod(AccessTools.Method(typeof(TarPitCheck), "AfterLoad")));
            Active = true;
            State = "on";
            FileLog.Info(TuneupsPlugin.Log, "Tar pit check: on, to LogOutput.log only: the first " + FullUpdates +
                " height updates of up to " + FullPits + " tar pits in full, then one line per loaded tar pit each " +
                ((int) SummaryEvery) + " s" + (s_awake == null ? " (no Awake line: LiquidVolume.Awake not found)" : "") +
                (s_load == null ? " (no load count: LiquidVolume.Load not found)" : "") + ".");
        }

        /// <summary>
        /// Active is cleared before unpatching, so State and Status already read off even if an
        /// unpatch fails.
        /// </summary>
        private static void TurnOff(string why)
        {
            Active = false;
            State = "off: " + why;
            Unpatch(s_updateHeights, "AfterUpdateHeights");
            Unpatch(s_awake, "AfterAwake");
            Unpatch(s_load, "AfterLoad");
        }

        /// <summary>
        /// Passes this class's postfix to Unpatch, so other patches on the same game method stay in
        /// place. A failure is logged as info and does not stop the other two unpatches.
        /// </summary>
        private static void Unpatch(MethodInfo m, string mine)
        {
            try { if (m != null) TuneupsPlugin.Harmony.Unpatch(m, AccessTools.Method(typeof(TarPitCheck), mine)); }
            catch (Exception e)
            {
                FileLog.Info(TuneupsPlugin.Log, "Tar pit check: taking out the " + m.Name + " patch: " + e.Message + ".");
            }
        }

        /// <summary>
        /// The third warning carries a notice, and later ones are dropped silently. Logging errors
        /// are swallowed, because Warn is called from catch blocks and must not throw itself.
        /// </summary>
        private static void Warn(string msg)
        {
            if (s_warns >= 3) return;
            s_warns++;
            try
            {
                TuneupsPlugin.Log?.LogWarning(Prefix + msg + (s_warns == 3 ? " (no more tar pit check warnings this session)" : "") + ".");
            }
            catch { }
        }

        /// <summary>
        /// The object cast makes this a plain reference check that skips Unity's destroyed-object
        /// test. s_type is null until Find has run, and then the result is false.
        /// </summary>
        internal static bool IsTar(LiquidVolume lv)
        {
            return (object) lv != null && s_type != null && s_type(lv) == (LiquidType) TarType;
        }

        /// <summary>
        /// Keyed by GetInstanceID. Prune runs before an insert once the count passes 256. It only
        /// removes destroyed pits, so the dictionary can stay above 256, and Prune then runs again
        /// for each new pit.
        /// </summary>
        private static Pit GetPit(LiquidVolume lv)
        {
            int id = lv.GetInstanceID();
            Pit pit;
            if (!s_pits.TryGetValue(id, out pit))
            {
                if (s_pits.Count > 256) Prune();
                pit = new Pit { Id = ++s_nextId, Lv = lv };
                s_pits[id] = pit;
                Seen++;
            }
            return pit;
        }

        /// <summary>
        /// Keys are collected first because removing from a Dictionary while enumerating it throws.
        /// Lv == null uses Unity's overloaded equality, which is true for destroyed objects.
        /// </summary>
        private static void Prune()
        {
            var gone = new List<int>();
            foreach (var kv in s_pits)
                if (kv.Value.Lv == null) gone.Add(kv.Key);
            foreach (int id in gone) s_pits.Remove(id);
        }

        /// <summary>
        /// AwakeTime is recorded even after the Awake line cap is reached, so PitLine can still
        /// give the time since Awake.
        /// </summary>
        private static void AfterAwake(LiquidVolume __instance)
        {
            try
            {
                if (!IsTar(__instance)) return;
                Pit pit = GetPit(__instance);
                pit.AwakeTime = Time.time;
                if (s_awakeLines >= MaxAwakeLines) return;
                s_awakeLines++;
                Vector3 pos = __instance.transform.position;
                float volume, deepest;
                int wet;
                Totals(__instance, out volume, out wet, out deepest);
                // "loaded" appears only when AfterLoad has already counted a load for this same
                // volume before its Awake postfix ran.
                FileLog.Info(TuneupsPlugin.Log, Prefix + "pit " + pit.Id + " awake at " + V(pos) + ": saved liquid " +
                    (pit.Loads > 0 ? "loaded" : "none (starting level)") + ", volume " + F(volume, "0.0") + " m3 in " +
                    wet + " wet cells, deepest " + F(deepest) + " m; owner " + Owner(__instance) +
                    (s_awakeLines == MaxAwakeLines ? " (no more awake lines this session)" : "") + ".");
            }
            catch (Exception e)
            {
                Warn("awake: " + e.Message);
            }
        }

        /// <summary>
        /// Writes nothing itself. It only keeps the load count and the volume right after the load,
        /// for later full and summary lines.
        /// </summary>
        private static void AfterLoad(LiquidVolume __instance)
        {
            try
            {
                if (!IsTar(__instance)) return;
                Pit pit = GetPit(__instance);
                pit.Loads++;
                float volume, deepest;
                int wet;
                Totals(__instance, out volume, out wet, out deepest);
                pit.LastLoadVolume = volume;
            }
            catch (Exception e)
            {
                Warn("load: " + e.Message);
            }
        }

        /// <summary>
        /// A full pit writes on its first FullUpdates updates and can summarise from then on, once
        /// SummaryEvery has passed since its first update. Example: the ninth pit to update finds
        /// WrittenFull at 8, so it is not full, NextSummary is now, and its summary is written on
        /// that same first update.
        /// </summary>
        private static void AfterUpdateHeights(LiquidVolume __instance)
        {
            try
            {
                if (!IsTar(__instance)) return;
                Pit pit = GetPit(__instance);
                pit.Updates++;
                float now = Time.time;
                if (pit.Updates == 1)
                {
                    if (WrittenFull < FullPits)
                    {
                        pit.Full = true;
                        WrittenFull++;
                        pit.NextSummary = now + SummaryEvery;
                    }
                    else pit.NextSummary = now;
                }
                // The return skips the summary check, so a full pit never writes a summary during
                // its full updates.
                if (pit.Full && pit.Updates <= FullUpdates)
                {
                    WriteFull(__instance, pit, now);
                    return;
                }
                // NextSummary moves forward from the time of this update, not from the previous
                // due time. When updates are sparse, the gaps between summaries can therefore be
                // longer than SummaryEvery.
                if (now >= pit.NextSummary && s_summaryLines < MaxSummaryLines)
                {
                    pit.NextSummary = now + SummaryEvery;
                    s_summaryLines++;
                    FileLog.Info(TuneupsPlugin.Log, SummaryLine(__instance, pit, __instance.transform.position) +
                        (s_summaryLines == MaxSummaryLines ? " (no more tar pit summaries this session)" : ""));
                }
            }
            catch (Exception e)
            {
                Warn("height update: " + e.Message);
            }
        }

        /// <summary>
        /// The five lines are built in separate lambdas, so an exception in one line loses only
        /// that line.
        /// </summary>
        private static void WriteFull(LiquidVolume lv, Pit pit, float now)
        {
            Vector3 pos = lv.transform.position;
            string head = Prefix + "pit " + pit.Id + " update " + pit.Updates + "/" + FullUpdates;
            Say(() => head + " pit: " + PitLine(lv, pit, pos, now));
            Say(() => head + " rays: " + RaysLine(lv, pos));
            Say(() => head + " under: " + UnderLine(lv, pos));
            Say(() => head + " terrain: " + TerrainLine(pos));
            Say(() => head + " look: " + LookLine(lv));
        }

        /// <summary>
        /// Only building the text is guarded. A failing FileLog.Info call goes on to the catch in
        /// AfterUpdateHeights.
        /// </summary>
        private static void Say(Func<string> line)
        {
            string text;
            try { text = line(); }
            catch (Exception e)
            {
                Warn("building a line: " + e.Message);
                return;
            }
            FileLog.Info(TuneupsPlugin.Log, text);
        }

        /// <summary>
        /// Each depth is one cell's height in metres, and each cell counts as a scale by scale
        /// square. Example: depths 0.5, 1.0 and 0 with scale 2 give 2 wet cells, deepest 1.0 and
        /// volume 1.5 × 4 = 6 m3. A null depths list gives zeros.
        /// </summary>
        internal static void Totals(LiquidVolume lv, out float volume, out int wet, out float deepest)
        {
            volume = 0f;
            wet = 0;
            deepest = 0f;
            List<float> depths = s_depths(lv);
            if (depths == null) return;
            float scale = s_scale(lv);
            for (int i = 0; i < depths.Count; i++)
            {
                float depth = depths[i];
                if (depth <= 0f) continue;
                wet++;
                volume += depth;
                if (depth > deepest) deepest = depth;
            }
            volume *= scale * scale;
        }

        /// <summary>
        /// Uses a row stride of width + 1 and picks the middle row and column. Example: width 10
        /// gives half 5 and index 5 × 11 + 5 = 60. Callers check this index against the list counts
        /// before using it.
        /// </summary>
        internal static int CentreIndex(LiquidVolume lv)
        {
            int width = s_width(lv);
            int half = width / 2;
            return half * (width + 1) + half;
        }

        /// <summary>
        /// Heights are measured from the pit's y, and the surface is floor plus depth. If heights
        /// is null, the fallback text shows -1 as the count.
        /// </summary>
        internal static string PitLine(LiquidVolume lv, Pit pit, Vector3 pos, float now)
        {
            float volume, deepest;
            int wet;
            Totals(lv, out volume, out wet, out deepest);
            List<float> heights = s_heights(lv);
            List<float> depths = s_depths(lv);
            int centre = CentreIndex(lv);
            string centreText = heights != null && depths != null && centre < heights.Count && centre < depths.Count
                ? "centre floor " + F(heights[centre]) + " m, surface " + F(heights[centre] + depths[centre]) + " m (depth " + F(depths[centre]) + ")"
                : "centre cell not there (" + (heights?.Count ?? -1) + " heights)";
            return "at " + V(pos) + ", owner " + Owner(lv) + ", " +
                (pit.AwakeTime >= 0f ? F(now - pit.AwakeTime, "0.0") + " s after Awake" : "Awake not seen") +
                ", saved liquid loaded " + pit.Loads + " times" +
                (pit.LastLoadVolume >= 0f ? " (last " + F(pit.LastLoadVolume, "0.0") + " m3)" : "") +
                "; volume " + F(volume, "0.0") + " m3 in " + wet + " wet cells, deepest " + F(deepest) + " m; " +
                centreText + " from the pit's y; have heights " + YesNo(s_haveHeights(lv)) + "; width " + s_width(lv) +
                ", scale " + F(s_scale(lv)) + ", maxDepth " + F(s_maxDepth(lv)) + ".";
        }

        /// <summary>
        /// Counts as a miss any height exactly equal to -maxDepth, using exact float equality. The
        /// min and max sentinels are printed only when there is at least one hit.
        /// </summary>
        internal static string RaysLine(LiquidVolume lv, Vector3 pos)
        {
            List<float> heights = s_heights(lv);
            float maxDepth = s_maxDepth(lv);
            int width = s_width(lv);
            float scale = s_scale(lv);
            if (heights == null) return "no heights list.";
            int misses = 0, hits = 0;
            float min = float.MaxValue, max = float.MinValue, sum = 0f;
            for (int i = 0; i < heights.Count; i++)
            {
                float h = heights[i];
                if (h == -maxDepth) { misses++; continue; }
                hits++;
                sum += h;
                if (h < min) min = h;
                if (h > max) max = h;
            }
            Vector3 start = s_maxVertex(lv);
            // width / 2 is integer division done before multiplying. Example: width 9 with scale 2
            // gives 4 × 2 = 8 m from the start corner in x and in z.
            Vector3 gridCentre = start + new Vector3(width / 2 * scale, 0f, width / 2 * scale);
            // Horizontal distance only; y is ignored.
            float off = new Vector2(gridCentre.x - pos.x, gridCentre.z - pos.z).magnitude;
            return heights.Count + " rays, " + misses + " misses (floor exactly -" + F(maxDepth) + " m), " + hits + " hits; floor " +
                (hits > 0 ? "min " + F(min) + ", avg " + F(sum / hits) + ", max " + F(max) + " m" : "no hits") +
                " from the pit's y; ground layer " + LayerNames(s_groundLayer(lv).value) + "; rays start at y " + F(start.y) +
                " (pit y + maxDepth = " + F(pos.y + maxDepth) + "), grid centre " + F(off) + " m from the pit.";
        }

        /// <summary>
        /// Casts from maxDepth above the pit down over 2 × maxDepth, so it covers the pit's y ±
        /// maxDepth. Example: pit y 30 and maxDepth 5 cover y 35 down to 25. Mask -1 means all
        /// layers, and trigger colliders are ignored.
        /// </summary>
        internal static string UnderLine(LiquidVolume lv, Vector3 pos)
        {
            float maxDepth = s_maxDepth(lv);
            Vector3 from = new Vector3(pos.x, pos.y + maxDepth, pos.z);
            RaycastHit[] hits = Physics.RaycastAll(from, Vector3.down, maxDepth * 2f, -1, QueryTriggerInteraction.Ignore);
            var sb = new StringBuilder();
            sb.Append("all layers ").Append(hits.Length).Append(" hits");
            if (hits.Length != 0)
            {
                Array.Sort(hits, new ByDistance());
                sb.Append(": ");
                // At most the eight nearest hits are described, and "..." marks any more.
                for (int i = 0; i < hits.Length && i < 8; i++)
                {
                    if (i > 0) sb.Append("; ");
                    sb.Append(i + 1).Append(") ").Append(Describe(hits[i], pos));
                }
                if (hits.Length > 8) sb.Append("; ...");
            }
            int mask = s_groundLayer(lv).value;
            sb.Append(" | ground layer only (").Append(LayerNames(mask)).Append("): ");
            RaycastHit hit;
            // The same ray again, limited to the volume's own ground layer mask, so the two
            // results can be compared.
            if (Physics.Raycast(from, Vector3.down, out hit, maxDepth * 2f, mask, QueryTriggerInteraction.Ignore))
                sb.Append("hit ").Append(Describe(hit, pos));
            else
                sb.Append("miss");
            sb.Append(".");
            return sb.ToString();
        }

        /// <summary>
        /// Gives the hit's y both as an absolute value and relative to the pit, with the object's
        /// root and layer.
        /// </summary>
        private static string Describe(RaycastHit hit, Vector3 pos)
        {
            Collider col = hit.collider;
            if (col == null) return "(no collider) y " + F(hit.point.y);
            GameObject go = col.gameObject;
            return go.name + " [root " + col.transform.root.name + ", layer " + LayerName(go.layer) + "] y " +
                F(hit.point.y) + " (" + F(hit.point.y - pos.y) + ")";
        }

        /// <summary>
        /// Looks at the heightmap under the pit, its collider read through reflection, a child
        /// named HearthBelow_Voxels and any such children nearby. It then compares two
        /// ground-height queries with the pit's y.
        /// </summary>
        internal static string TerrainLine(Vector3 pos)
        {
            var sb = new StringBuilder();
            Heightmap hm = Heightmap.FindHeightmap(pos);
            if (hm == null)
            {
                sb.Append("no heightmap at the centre");
            }
            else
            {
                GameObject go = hm.gameObject;
                sb.Append("heightmap ").Append(go.name).Append(" at ").Append(V(hm.transform.position))
                    .Append(", layer ").Append(LayerName(go.layer)).Append(", active ").Append(YesNo(go.activeInHierarchy))
                    .Append(", distant LOD ").Append(YesNo(hm.IsDistantLod));
                string why;
                MeshCollider col = HeightmapCollider(hm, out why);
                if (why != null)
                {
                    sb.Append("; collider ").Append(why);
                }
                else if (col == null)
                {
                    sb.Append("; collider null");
                }
                else
                {
                    Mesh mesh = col.sharedMesh;
                    sb.Append("; collider enabled ").Append(YesNo(col.enabled)).Append(", ")
                        .Append(mesh == null ? "sharedMesh null" : mesh.vertexCount + " vertices")
                        .Append(", layer ").Append(LayerName(col.gameObject.layer))
                        .Append(", active ").Append(YesNo(col.gameObject.activeInHierarchy));
                }
                // Transform.Find with a plain name searches only direct children.
                Transform voxels = hm.transform.Find("HearthBelow_Voxels");
                sb.Append("; HearthBelow_Voxels under it ").Append(voxels == null ? "no" :
                    "yes (active " + YesNo(voxels.gameObject.activeInHierarchy) + ", layer " + LayerName(voxels.gameObject.layer) +
                    ", " + voxels.childCount + " children)");
            }
            sb.Append("; HearthBelow_Voxels within 64 m: ").Append(VoxelsNear(pos));
            float height;
            sb.Append("; Heightmap.GetHeight ").Append(Heightmap.GetHeight(pos, out height) ? F(height) + " (" + F(height - pos.y) + ")" : "none");
            ZoneSystem zs = ZoneSystem.instance;
            if (zs != null)
            {
                float ground = zs.GetGroundHeight(pos);
                sb.Append(", ZoneSystem ground ").Append(F(ground)).Append(" (").Append(F(ground - pos.y)).Append(")");
            }
            else
            {
                sb.Append(", no ZoneSystem");
            }
            sb.Append(".");
            return sb.ToString();
        }

        /// <summary>
        /// why is set only when the field could not be bound. The caller can then tell "field not
        /// found" apart from a collider that is null.
        /// </summary>
        private static MeshCollider HeightmapCollider(Heightmap hm, out string why)
        {
            why = null;
            if (!s_triedHmCollider)
            {
                s_triedHmCollider = true;
                try { s_hmCollider = AccessTools.FieldRefAccess<Heightmap, MeshCollider>("m_collider"); }
                catch (Exception e)
                {
                    s_hmCollider = null;
                    Warn("Heightmap.m_collider: " + e.Message);
                }
            }
            if (s_hmCollider == null) { why = "field not found"; return null; }
            return s_hmCollider(hm);
        }

        /// <summary>
        /// Scans every heightmap and keeps those whose HearthBelow_Voxels child lies within 64 m
        /// horizontally. Each distance is rounded to whole metres.
        /// </summary>
        private static string VoxelsNear(Vector3 pos)
        {
            var found = new List<string>();
            foreach (Heightmap hm in Heightmap.GetAllHeightmaps())
            {
                if (hm == null) continue;
                Transform voxels = hm.transform.Find("HearthBelow_Voxels");
                if (voxels == null) continue;
                Vector3 at = voxels.position;
                float dist = new Vector2(at.x - pos.x, at.z - pos.z).magnitude;
                if (dist > 64f) continue;
                found.Add(F(dist, "0") + " m away (active " + YesNo(voxels.gameObject.activeInHierarchy) + ", layer " + LayerName(voxels.gameObject.layer) + ")");
            }
            return found.Count == 0 ? "none" : string.Join(", ", found.ToArray());
        }

        /// <summary>
        /// Reads the renderer on the volume's own GameObject only. sharedMaterial is used so that
        /// reading it does not create a material copy. Mesh bounds are in the mesh's local space.
        /// </summary>
        internal static string LookLine(LiquidVolume lv)
        {
            var sb = new StringBuilder();
            MeshRenderer renderer = lv.GetComponent<MeshRenderer>();
            if (renderer == null)
            {
                sb.Append("no MeshRenderer");
            }
            else
            {
                Material mat = renderer.sharedMaterial;
                sb.Append("renderer enabled ").Append(YesNo(renderer.enabled)).Append(", visible ").Append(YesNo(renderer.isVisible))
                    .Append(", material ").Append(mat == null ? "none" : mat.name)
                    .Append(", shader ").Append(mat == null || mat.shader == null ? "none" : mat.shader.name);
            }
            Mesh mesh = s_mesh(lv);
            if (mesh == null)
            {
                sb.Append("; m_mesh null");
            }
            else
            {
                Bounds bounds = mesh.bounds;
                sb.Append("; m_mesh ").Append(mesh.vertexCount).Append(" vertices, bounds y ").Append(F(bounds.min.y))
                    .Append(" to ").Append(F(bounds.max.y));
            }
            sb.Append(".");
            return sb.ToString();
        }

        /// <summary>
        /// Uses the same miss rule as RaysLine, applied to the whole heights list, and puts the
        /// surface before the floor in its centre text.
        /// </summary>
        internal static string SummaryLine(LiquidVolume lv, Pit pit, Vector3 pos)
        {
            float volume, deepest;
            int wet;
            Totals(lv, out volume, out wet, out deepest);
            List<float> heights = s_heights(lv);
            List<float> depths = s_depths(lv);
            float maxDepth = s_maxDepth(lv);
            int misses = 0;
            if (heights != null)
                for (int i = 0; i < heights.Count; i++)
                    if (heights[i] == -maxDepth) misses++;
            int centre = CentreIndex(lv);
            string centreText = heights != null && depths != null && centre < heights.Count && centre < depths.Count
                ? "centre surface " + F(heights[centre] + depths[centre]) + " m (floor " + F(heights[centre]) + ")"
                : "no centre cell";
            return Prefix + "pit " + pit.Id + " summary at " + V(pos) + ": volume " + F(volume, "0.0") + " m3 in " + wet +
                " wet cells, misses " + misses + " of " + (heights?.Count ?? 0) + ", " + centreText +
                " from the pit's y, owner " + Owner(lv) + ", loads " + pit.Loads + ".";
        }

        /// <summary>
        /// IsValid is checked before IsOwner. "this game" means the local instance owns the
        /// volume's network object.
        /// </summary>
        internal static string Owner(LiquidVolume lv)
        {
            ZNetView nview = s_nview(lv);
            if (nview == null) return "no ZNetView";
            if (!nview.IsValid()) return "invalid ZNetView";
            return nview.IsOwner() ? "this game" : "another game";
        }

        /// <summary>
        /// LayerToName gives an empty string for an unnamed layer, and then only the number is
        /// printed.
        /// </summary>
        internal static string LayerName(int layer)
        {
            string name = null;
            try { name = LayerMask.LayerToName(layer); } catch { }
            if (string.IsNullOrEmpty(name)) return layer.ToString(CultureInfo.InvariantCulture);
            return name + " (" + layer + ")";
        }

        /// <summary>
        /// Lists each of the 32 set bits. Example: mask 5 has bits 0 and 2, so it lists two names,
        /// mask 0 gives "= nothing", and -1 lists all 32.
        /// </summary>
        internal static string LayerNames(int mask)
        {
            var names = new List<string>();
            for (int i = 0; i < 32; i++)
                if ((mask & (1 << i)) != 0) names.Add(LayerName(i));
            return "mask " + mask + (names.Count > 0 ? " = " + string.Join(", ", names.ToArray()) : " = nothing");
        }

        internal static string YesNo(bool b)
        {
            return b ? "yes" : "no";
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal point whatever the player's locale. The
        /// default prints two decimals.
        /// </summary>
        internal static string F(float f, string fmt = "0.00")
        {
            return f.ToString(fmt, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One decimal per axis, for example "(12.3, 40.0, -7.5)".
        /// </summary>
        internal static string V(Vector3 v)
        {
            return "(" + F(v.x, "0.0") + ", " + F(v.y, "0.0") + ", " + F(v.z, "0.0") + ")";
        }
    }
}
