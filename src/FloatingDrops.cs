/*
 * Gives item prefabs the game's Floating component so that dropped items rise in water, steered by
 * one config choice. Apply switches the feature by patching or unpatching postfixes on
 * ObjectDB.Awake, Game.Start and Floating.SetLiquidLevel. The first two run Pass, which gathers
 * prefabs from the scene, its named-prefab table, the item database and creature drop lists, and
 * turns each into a Candidate. Decide and Run then pick which ones get a Floating with numbers
 * copied from the template item, and Pass logs a summary. The SetLiquidLevel postfix follows those
 * items and logs the first few seen reaching the surface. Nothing here removes an added component,
 * so AddedNames and s_addedObjects only grow during a session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Tuneups;

// Drops in water: gives items the game's own floating (the one serpent meat has) when a world loads, so drops from
// creatures killed in or by water don't end up on the bottom.
internal static class FloatingDrops
{
    internal const string Section = "18 - Drops in water";
    internal const string Key = "Drops float in water";
    internal const string Description = "Most items sink in water, so drops from creatures killed in or by water (seals, serpents, boars at the shore) end up on the bottom, out of reach of auto pickup while you swim. This gives items the game's own floating, the one wood and serpent meat have, when a world loads. CreatureDrops: everything any creature drops (the game's and other mods' creatures). AllItems: every item. Items that already float are left as they are. Items already on the bottom rise when they next load. Off: items sink or float as in the game. Turning it on takes effect for drops made from then on; turning it off (or from AllItems back to CreatureDrops) takes effect the next time you start the game. Each player's own setting (the game that moves an item decides whether it floats, so in multiplayer both players need it on).";

    // the item whose floating is copied; the fallbacks are used when it can't be read
    internal const string Template = "SerpentMeat";
    /// <summary>
    /// Used when the template's Floating can't be read or was itself added here; each matches one
    /// field of Values.
    /// </summary>
    internal const float FallbackOffset = 0.4f;
    internal const float FallbackForceDistance = 0.5f;
    internal const float FallbackForce = 0.5f;
    internal const float FallbackBalance = 0.02f;
    internal const float FallbackDamping = 0.05f;

    /// <summary>
    /// How many item names a pass log lists before it cuts off with a total.
    /// </summary>
    internal const int ShownNames = 15;
    /// <summary>
    /// How many surface sightings AfterLiquid logs per session; once reached, the watch stops and
    /// its tracks are dropped.
    /// </summary>
    internal const int SurfaceLogs = 3;
    /// <summary>
    /// At most this many pass summaries are written per session, counted by s_passLogs.
    /// </summary>
    internal const int PassLogs = 8;

    internal static ConfigEntry<Choice> Setting;

    /// <summary>
    /// Count of tracked items seen at the surface; TurnOn skips the SetLiquidLevel patch once this
    /// reaches SurfaceLogs.
    /// </summary>
    internal static int Surfaced;
    private static int s_passLogs;
    /// <summary>
    /// Caps pass warnings at three; reset each time the feature turns on.
    /// </summary>
    private static int s_errors;
    /// <summary>
    /// Errors while following items; after the third, AfterLiquid returns at once.
    /// </summary>
    private static int s_watchErrors;
    /// <summary>
    /// Accessor for the scene's private m_namedPrefabs table, or null if it couldn't be made, in
    /// which case Pass skips that source.
    /// </summary>
    private static AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> s_named;

    /// <summary>
    /// True between a successful TurnOn and the next TurnOff; every patched postfix checks it
    /// first.
    /// </summary>
    internal static bool Active { get; private set; }

    internal static ConfigEntry<Choice> Bind(ConfigFile config)
    {
        return Setting = config.Bind(Section, Key, Choice.CreatureDrops, Description);
    }

    internal static string Status()
    {
        // While on, the text adds how many kinds were given floating and how many rises were seen;
        // while off, it shows why it is off and warns that earlier additions last until restart.
        if (Active)
        {
            return "on (" + Setting.Value + ")"
                + (AddedNames.Count > 0 ? ", " + AddedNames.Count + " kinds of item given floating this session" : ", nothing given floating yet (no world loaded)")
                + (Surfaced > 0 ? ", " + Surfaced + " seen rising to the surface" : "");
        }
        return State + (AddedNames.Count > 0 ? " (the " + AddedNames.Count + " kinds of item given floating this session keep it until you restart the game)" : "");
    }

    // The names of everything the given creatures drop.
    internal static HashSet<string> CreatureDropNames(IEnumerable<CharacterDrop> creatures, Func<GameObject, string> nameOf)
    {
        // Ordinal, so names that differ only by case count as different items.
        HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
        if (creatures is null) { return names; }
        foreach (CharacterDrop creature in creatures)
        {
            // Creatures with no drop list, null drops and empty names are skipped rather than
            // failing the whole set.
            if (creature is null || creature.m_drops is null) { continue; }
            foreach (CharacterDrop.Drop drop in creature.m_drops)
            {
                if (drop is null || drop.m_prefab is null) { continue; }
                string name = null;
                // A throwing name lookup only loses that one drop.
                try { name = nameOf(drop.m_prefab); } catch { }
                if (!string.IsNullOrEmpty(name)) { names.Add(name); }
            }
        }
        return names;
    }

    /// <summary>
    /// The checks run in a fixed order and the first that matches wins: for example, an item that
    /// already floats but has no Rigidbody yields AlreadyFloats, not NoBody.
    /// </summary>
    internal static Verdict Decide(Choice mode, ICollection<string> creatureDrops, Candidate c)
    {
        if (mode == Choice.Off || c is null || string.IsNullOrEmpty(c.Name)) { return Verdict.NotChosen; }
        // In CreatureDrops mode a name missing from the drop set, or a null set, is simply not
        // chosen.
        if (mode == Choice.CreatureDrops && (creatureDrops is null || !creatureDrops.Contains(c.Name))) { return Verdict.NotChosen; }
        // In AllItems mode a non-item is quietly not chosen; only in CreatureDrops mode is a
        // dropped non-item reported as skipped.
        if (!c.Item) { return mode != Choice.AllItems ? Verdict.NotAnItem : Verdict.NotChosen; }
        if (c.Floats) { return Verdict.AlreadyFloats; }
        // An object in the world is refused, so only prefabs are changed.
        if (c.Live) { return Verdict.LiveObject; }
        if (!c.Body) { return Verdict.NoBody; }
        if (!c.NetView) { return Verdict.NoNetView; }
        if (!c.Collider) { return Verdict.NoCollider; }
        return Verdict.Add;
    }

    /// <summary>
    /// Applies Decide to each candidate, calls add for each Add verdict, and sorts names into
    /// Added, AlreadyFloat or Skipped by reason; NotChosen leaves no trace. A null add still
    /// records the name, so the plan can be built without changing anything.
    /// </summary>
    internal static Plan Run(Choice mode, ICollection<string> creatureDrops, IEnumerable<Candidate> candidates, Action<Candidate> add)
    {
        Plan plan = new Plan();
        if (mode == Choice.Off || candidates is null) { return plan; }
        foreach (Candidate c in candidates)
        {
            Verdict verdict = Decide(mode, creatureDrops, c);
            switch (verdict)
            {
                case Verdict.AlreadyFloats:
                    plan.AlreadyFloat.Add(c.Name);
                    break;
                case Verdict.Add:
                    add?.Invoke(c);
                    plan.Calls++;
                    plan.Added.Add(c.Name);
                    break;
                case Verdict.NotChosen:
                    break;
                default:
                    // Skip lists are made on first use, one sorted set per reason.
                    if (!plan.Skipped.TryGetValue(verdict, out SortedSet<string> names))
                    {
                        plan.Skipped[verdict] = names = new SortedSet<string>(StringComparer.Ordinal);
                    }
                    names.Add(c.Name);
                    break;
            }
        }
        return plan;
    }

    /// <summary>
    /// Short reasons for the log; any other verdict falls back to its enum name.
    /// </summary>
    internal static string Why(Verdict v)
    {
        switch (v)
        {
            case Verdict.NotAnItem: return "not an item";
            case Verdict.NoBody: return "no Rigidbody";
            case Verdict.NoNetView: return "no ZNetView";
            case Verdict.NoCollider: return "no collider";
            case Verdict.LiveObject: return "an object in the world, not a prefab";
            default: return v.ToString();
        }
    }

    /// <summary>
    /// Joins the first count names and notes the total if more remain: names a, b, c with count 2
    /// give "a, b, ... (3 in all)".
    /// </summary>
    internal static string Names(IEnumerable<string> names, int count)
    {
        List<string> list = names.ToList();
        return string.Join(", ", list.Take(count).ToArray()) + (list.Count > count ? ", ... (" + list.Count + " in all)" : "");
    }

    /// <summary>
    /// Four cases: turning on, turning off while active, staying off (only the status text
    /// changes), or a mode change while on, which runs a fresh pass. Any exception turns the
    /// feature off so items behave as in the game.
    /// </summary>
    internal static void Apply(Choice mode)
    {
        try
        {
            if (mode != Choice.Off && !Active) { TurnOn(mode); }
            else if (mode == Choice.Off && Active) { TurnOff("turned off in the settings"); }
            else if (mode == Choice.Off) { State = "off: turned off in the settings"; }
            else if (Active) { RunNow("changed to " + mode); }
        }
        catch (Exception error)
        {
            TuneupsPlugin.Log?.LogWarning("Drops float in water: " + error.Message + "; items sink or float as in the game.");
            // A failing TurnOff is swallowed so the warning above is the only effect.
            try { TurnOff("an error (" + error.Message + ")"); } catch { }
        }
    }

    /// <summary>
    /// Looked up on each use; a null result means the game has no such method and the matching
    /// patch is skipped.
    /// </summary>
    private static MethodInfo ObjectDBAwake => AccessTools.DeclaredMethod(typeof(ObjectDB), "Awake", Type.EmptyTypes);
    private static MethodInfo GameStart => AccessTools.DeclaredMethod(typeof(Game), "Start", Type.EmptyTypes);
    private static MethodInfo SetLiquidLevel => AccessTools.DeclaredMethod(typeof(Floating), "SetLiquidLevel");

    private static void TurnOn(Choice mode)
    {
        MethodInfo awake = ObjectDBAwake;
        MethodInfo start = GameStart;
        MethodInfo set = SetLiquidLevel;
        // Only ObjectDB.Awake is required; Game.Start and SetLiquidLevel are optional extra
        // checks.
        if (awake is null) { throw new Exception("the game's ObjectDB.Awake isn't there"); }
        Harmony harmony = TuneupsPlugin.Harmony;
        // Priority.Last puts this postfix after other patches on the same method, so items they
        // add are already present when Pass runs.
        harmony.Patch(awake, postfix: new HarmonyMethod(AccessTools.Method(typeof(FloatingDrops), nameof(AfterObjectDB))) { priority = Priority.Last });
        if (start is not null) { harmony.Patch(start, postfix: new HarmonyMethod(AccessTools.Method(typeof(FloatingDrops), nameof(AfterGameStart))) { priority = Priority.Last }); }
        // The surface watch is patched only while there are still sightings left to log.
        if (set is not null && Surfaced < SurfaceLogs) { harmony.Patch(set, postfix: new HarmonyMethod(AccessTools.Method(typeof(FloatingDrops), nameof(AfterLiquid)))); }
        try { s_named = AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs"); }
        catch { s_named = null; }
        s_errors = 0;
        Active = true;
        State = "on";
        FileLog.Setup(TuneupsPlugin.Log, "Drops float in water on (" + mode + "): " + (mode == Choice.AllItems ? "every item" : "everything a creature drops")
            + " gets the game's floating (as SerpentMeat has it) when a world loads, unless it floats already" + (start is null ? "" : "; checked again when the game starts the world, for items added later") + ".");
        // Covers turning on mid-game; RunNow does nothing if no world is loaded yet.
        RunNow("turned on while playing");
    }

    /// <summary>
    /// Clears Active first so any postfix still running returns early. Each unpatch is tried on its
    /// own so one failure doesn't stop the others. Floating components already added stay on their
    /// prefabs.
    /// </summary>
    private static void TurnOff(string why)
    {
        Active = false;
        State = "off: " + why;
        Harmony harmony = TuneupsPlugin.Harmony;
        try { MethodInfo awake = ObjectDBAwake; if (awake is not null) { harmony.Unpatch(awake, AccessTools.Method(typeof(FloatingDrops), nameof(AfterObjectDB))); } } catch (Exception) { }
        try { MethodInfo start = GameStart; if (start is not null) { harmony.Unpatch(start, AccessTools.Method(typeof(FloatingDrops), nameof(AfterGameStart))); } } catch (Exception) { }
        try { MethodInfo set = SetLiquidLevel; if (set is not null) { harmony.Unpatch(set, AccessTools.Method(typeof(FloatingDrops), nameof(AfterLiquid))); } } catch (Exception) { }
        // Tracks are dropped so a later TurnOn starts following from scratch.
        s_tracks.Clear();
        if (AddedNames.Count > 0)
        {
            FileLog.Setup(TuneupsPlugin.Log, "Drops float in water off (" + why + "): the " + AddedNames.Count + " kinds of item given floating this session"
                + " keep it until you restart the game.");
        }
    }

    private static void RunNow(string why)
    {
        // Needs both the scene and the item database; otherwise the patched postfixes do the work
        // once a world loads.
        if (ZNetScene.instance != null && ObjectDB.instance != null) { Pass(why); }
    }

    private static void AfterObjectDB()
    {
        if (!Active || ZNetScene.instance == null) { return; }
        Pass("when the world loaded");
    }

    private static void AfterGameStart()
    {
        if (!Active || ZNetScene.instance == null || ObjectDB.instance == null) { return; }
        Pass("late check as the world started");
    }

    /// <summary>
    /// Reads the mode from the setting at call time rather than from Apply's argument, so it
    /// matches the current config.
    /// </summary>
    private static void Pass(string when)
    {
        if (!Active || Setting is null) { return; }
        Choice mode = Setting.Value;
        if (mode == Choice.Off) { return; }
        try
        {
            ZNetScene scene = ZNetScene.instance;
            List<GameObject> all = new List<GameObject>();
            HashSet<int> seen = new HashSet<int>();
            // Deduplicates by Unity instance ID, since the same prefab can show up in several of
            // the sources below.
            void Add(GameObject go)
            {
                if (go != null && seen.Add(go.GetInstanceID())) { all.Add(go); }
            }

            if (scene.m_prefabs != null)
            {
                foreach (GameObject prefab in scene.m_prefabs) { Add(prefab); }
            }
            Dictionary<int, GameObject> named = null;
            try { named = s_named != null ? s_named(scene) : null; } catch { }
            if (named != null)
            {
                foreach (GameObject prefab in named.Values) { Add(prefab); }
            }
            if (ObjectDB.instance != null && ObjectDB.instance.m_items != null)
            {
                foreach (GameObject item in ObjectDB.instance.m_items) { Add(item); }
            }

            // Creatures are found among the gathered objects by their CharacterDrop component.
            List<CharacterDrop> creatures = new List<CharacterDrop>();
            foreach (GameObject go in all)
            {
                CharacterDrop drops = go.GetComponent<CharacterDrop>();
                if (drops != null) { creatures.Add(drops); }
            }
            HashSet<string> creatureDrops = CreatureDropNames(creatures, go => go != null ? Utils.GetPrefabName(go) : null);
            foreach (CharacterDrop creature in creatures)
            {
                if (creature.m_drops is null) { continue; }
                // Drop prefabs are added too, so items that only exist in drop lists are still
                // considered.
                foreach (CharacterDrop.Drop drop in creature.m_drops)
                {
                    if (drop != null) { Add(drop.m_prefab); }
                }
            }

            List<Candidate> candidates = new List<Candidate>();
            foreach (GameObject go in all)
            {
                string name = Utils.GetPrefabName(go);
                // Pre-filters by mode so Describe only runs on objects Decide could choose.
                if (mode == Choice.CreatureDrops && !creatureDrops.Contains(name)) { continue; }
                if (mode == Choice.AllItems && go.GetComponent<ItemDrop>() == null) { continue; }
                candidates.Add(Describe(go, name));
            }

            // Read once per pass so every item given floating in this pass gets the same numbers.
            Values template = ReadTemplate();
            int earlier = 0;
            Plan plan = Run(mode, creatureDrops, candidates, c => AddFloating((GameObject)c.Ref, template));
            // Candidates were described before AddFloating ran, so any with Floats set that appear
            // in s_addedObjects were given floating by an earlier pass.
            foreach (Candidate c in candidates)
            {
                if (!c.Floats) { continue; }
                GameObject go = c.Ref as GameObject;
                if (go is not null && s_addedObjects.Contains(go.GetInstanceID())) { earlier++; }
            }
            // Must run before AddedNames is updated below, so names added in earlier passes don't
            // count as the game's own floaters.
            SortedSet<string> alreadyFloated = new SortedSet<string>(plan.AlreadyFloat.Where(n => !AddedNames.Contains(n)), StringComparer.Ordinal);
            foreach (string name in plan.Added) { AddedNames.Add(name); }

            // The late check at Game.Start is logged only when it found new items.
            if (when.StartsWith("late", StringComparison.Ordinal) && plan.Added.Count == 0) { return; }
            // The counter grows on every logged pass and is never reset here, so later passes stay
            // silent.
            if (s_passLogs++ >= PassLogs) { return; }

            string skipped = plan.Skipped.Count == 0
                ? "none skipped"
                : plan.Skipped.Sum(kv => kv.Value.Count) + " skipped (" + string.Join("; ", plan.Skipped.Select(kv => kv.Value.Count + " " + Why(kv.Key) + ": " + Names(kv.Value, 5)).ToArray()) + ")";
            FileLog.Info(TuneupsPlugin.Log, "Drops float in water (" + mode + ") " + when + ": " + plan.Added.Count + " kinds of item given the game's floating"
                + (plan.Added.Count > 0 ? " (" + Names(plan.Added, ShownNames) + ")" : "")
                + "; " + alreadyFloated.Count + " already floated in the game, left as they are"
                + (earlier > 0 ? "; " + earlier + " given floating earlier this session" : "")
                + "; " + skipped
                + (mode == Choice.CreatureDrops ? "; " + creatureDrops.Count + " kinds of item dropped by " + creatures.Count + " creatures" : "")
                + ". Floating " + template.Text + ".");
        }
        catch (Exception error)
        {
            // Failures leave already added items floating; only the first three are reported.
            if (s_errors++ < 3) { TuneupsPlugin.Log?.LogWarning("Drops float in water " + when + ": " + error.Message + "; items not yet given floating sink as in the game."); }
        }
    }

    private static Candidate Describe(GameObject go, string name)
    {
        bool live = false;
        // Prefab assets aren't part of a loaded scene, so a valid scene plus active hierarchy
        // marks an object placed in the world.
        try { live = go.scene.IsValid() && go.activeInHierarchy; } catch { }
        return new Candidate
        {
            Name = name,
            Item = go.GetComponent<ItemDrop>() != null,
            Floats = go.GetComponent<Floating>() != null,
            Body = go.GetComponent<Rigidbody>() != null,
            NetView = go.GetComponent<ZNetView>() != null,
            Collider = ActiveCollider(go),
            Live = live,
            Ref = go,
        };
    }

    // A collider that is active up to the object itself.
    private static bool ActiveCollider(GameObject go)
    {
        // Includes inactive children, then walks each collider's parents up to and including go; a
        // collider counts only if no object on that path is switched off.
        foreach (Collider collider in go.GetComponentsInChildren<Collider>(true))
        {
            if (collider == null) { continue; }
            bool active = true;
            for (Transform t = collider.transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf) { active = false; break; }
                if (t == go.transform) { break; }
            }
            if (active) { return true; }
        }
        return false;
    }

    private static Values ReadTemplate()
    {
        // Starts from the fallbacks so any failure below still leaves usable numbers.
        Values values = new Values { Offset = FallbackOffset, ForceDistance = FallbackForceDistance, Force = FallbackForce, Balance = FallbackBalance, Damping = FallbackDamping };
        string source = "SpearBronze's numbers (SerpentMeat's couldn't be read)";
        try
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Template) : null;
            Floating floating = prefab != null ? prefab.GetComponent<Floating>() : null;
            // A template whose Floating was added here is skipped, so only numbers the game itself
            // set are copied.
            if (floating != null && !s_addedObjects.Contains(prefab.GetInstanceID()))
            {
                values.Offset = floating.m_waterLevelOffset;
                values.ForceDistance = floating.m_forceDistance;
                values.Force = floating.m_force;
                values.Balance = floating.m_balanceForceFraction;
                values.Damping = floating.m_damping;
                // Holds a copy of the effect array rather than the template's own array.
                values.Impact = floating.m_impactEffects != null && floating.m_impactEffects.m_effectPrefabs != null ? (EffectList.EffectData[])floating.m_impactEffects.m_effectPrefabs.Clone() : null;
                source = "SerpentMeat's";
            }
        }
        catch { }
        // Builds the summary text used at the end of a pass log, for example "force 0.5, no splash
        // effect".
        values.Text = "as " + source + ": water level offset " + N(values.Offset) + ", force distance " + N(values.ForceDistance) + ", force " + N(values.Force)
            + ", balance " + N(values.Balance) + ", damping " + N(values.Damping)
            + (values.Impact != null && values.Impact.Length != 0 ? ", " + values.Impact.Length + " splash effect" + (values.Impact.Length == 1 ? "" : "s") : ", no splash effect");
        return values;
    }

    private static void AddFloating(GameObject go, Values v)
    {
        // Objects that gained a Floating in the meantime are left alone.
        if (go == null || go.GetComponent<Floating>() != null) { return; }
        Floating floating = go.AddComponent<Floating>();
        floating.m_waterLevelOffset = v.Offset;
        floating.m_forceDistance = v.ForceDistance;
        floating.m_force = v.Force;
        floating.m_balanceForceFraction = v.Balance;
        floating.m_damping = v.Damping;
        // Each object gets its own copy of the effect array.
        if (v.Impact != null) { floating.m_impactEffects = new EffectList { m_effectPrefabs = (EffectList.EffectData[])v.Impact.Clone() }; }
        // Recorded by instance ID so later passes can tell these apart from the game's floaters.
        s_addedObjects.Add(go.GetInstanceID());
    }

    // Follows items given floating until a few of them are seen at the surface, and says so in the log.
    private static void AfterLiquid(Floating __instance, float __0)
    {
        // Returns at once after enough sightings, while off, or after three errors; liquid levels
        // at or below -10000 are ignored.
        if (Surfaced >= SurfaceLogs || !Active || s_watchErrors >= 3 || __0 <= -10000f) { return; }
        try
        {
            int id = __instance.GetInstanceID();
            if (!s_tracks.TryGetValue(id, out Track track))
            {
                // Bounds memory by starting over once more than 2000 floaters are tracked.
                if (s_tracks.Count > 2000) { s_tracks.Clear(); }
                string name = Utils.GetPrefabName(__instance.gameObject);
                // Ours is fixed when the track is made, by checking the prefab name against
                // AddedNames, so floaters from the game or other mods are tracked but never
                // logged.
                track = new Track { Ours = AddedNames.Contains(name), Name = name, First = Time.time, Deepest = 0f };
                s_tracks[id] = track;
            }
            if (!track.Ours || track.Done) { return; }
            Rigidbody body = __instance.GetComponent<Rigidbody>();
            if (body == null) { return; }
            // Height of the centre of mass above the water line: with centre 9.0, level 10 and
            // offset 0.4, depth is -1.4, so the item is still sinking.
            float depth = body.worldCenterOfMass.y - __0 - __instance.m_waterLevelOffset;
            if (depth < track.Deepest) { track.Deepest = depth; }
            // Within 0.1 m of the line counts as at the surface; a deepest point below -0.5 turns
            // the line into "rose from".
            if (depth < -0.1f) { return; }
            track.Done = true;
            Surfaced++;
            ZNetView view = __instance.GetComponent<ZNetView>();
            Vector3 position = __instance.transform.position;
            TuneupsPlugin.Log?.LogInfo("Drops float in water: " + track.Name + " at (" + N(position.x) + ", " + N(position.y) + ", " + N(position.z) + ") "
                + (track.Deepest < -0.5f ? "rose to the surface from " + N(-track.Deepest) + " m under in " + N(Time.time - track.First) + " s" : "floats at the surface")
                + (view != null && view.IsValid() ? (view.IsOwner() ? " (your game moves it)" : " (another player's game moves it)") : "")
                + (Surfaced >= SurfaceLogs ? " (no more of these lines this session)" : "") + ".");
            // After the last allowed sighting the tracks are freed, since nothing more will be
            // logged.
            if (Surfaced >= SurfaceLogs) { s_tracks.Clear(); }
        }
        catch (Exception error)
        {
            if (++s_watchErrors <= 3)
            {
                TuneupsPlugin.Log?.LogWarning("Drops float in water, following an item: " + error.Message + (s_watchErrors == 3 ? "; not followed any more (items still float)." : "."));
            }
        }
    }

    /// <summary>
    /// Invariant culture, one to two decimals: 0.4 gives "0.4", 1.234 gives "1.23", 2 gives "2.0".
    /// </summary>
    private static string N(float v) => v.ToString("0.0#", CultureInfo.InvariantCulture);

    /// <summary>
    /// Status text when off, replaced by TurnOn and TurnOff.
    /// </summary>
    internal static string State = "off: not set up yet";

    // What it gave floating to this session (item prefab names)
    internal static readonly HashSet<string> AddedNames = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Unity instance IDs of prefabs given a Floating by AddFloating.
    /// </summary>
    private static readonly HashSet<int> s_addedObjects = new HashSet<int>();
    /// <summary>
    /// Per-floater watch state, keyed by the Floating component's instance ID.
    /// </summary>
    private static readonly Dictionary<int, Track> s_tracks = new Dictionary<int, Track>();

    /// <summary>
    /// First is the time the item was first seen and Deepest its lowest depth so far, never above
    /// 0.
    /// </summary>
    private sealed class Track
    {
        public bool Ours;
        public float First;
        public float Deepest;
        public bool Done;
        public string Name;
    }

    /// <summary>
    /// A snapshot of one object's components taken before any change; Ref holds the GameObject for
    /// the add callback.
    /// </summary>
    internal sealed class Candidate
    {
        public string Name;
        public bool Item;
        public bool Floats;
        public bool Body;
        public bool NetView;
        public bool Collider;
        public bool Live;
        public object Ref;
    }

    internal sealed class Plan
    {
        /// <summary>
        /// Number of times the add callback ran.
        /// </summary>
        public int Calls;
        public readonly SortedSet<string> Added = new SortedSet<string>(StringComparer.Ordinal);
        public readonly SortedSet<string> AlreadyFloat = new SortedSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Sorted by enum value, so the log lists skip reasons from NotAnItem through LiveObject.
        /// </summary>
        public readonly SortedDictionary<Verdict, SortedSet<string>> Skipped = new SortedDictionary<Verdict, SortedSet<string>>();
    }

    internal enum Choice
    {
        /// <summary>
        /// CreatureDrops is the default given in Bind.
        /// </summary>
        CreatureDrops = 0,
        AllItems = 1,
        Off = 2,
    }

    internal struct Values
    {
        public float Offset;
        public float ForceDistance;
        public float Force;
        public float Balance;
        public float Damping;
        /// <summary>
        /// Impact is null when the template has no splash effects; Text is the log summary built by
        /// ReadTemplate.
        /// </summary>
        public EffectList.EffectData[] Impact;
        public string Text;
    }

    internal enum Verdict
    {
        Add = 0,
        AlreadyFloats = 1,
        NotChosen = 2,
        NotAnItem = 3,
        NoBody = 4,
        NoNetView = 5,
        NoCollider = 6,
        LiveObject = 7,
    }
}
