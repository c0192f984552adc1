/*
 * Searches the world for objects whose names match a seeitems query and keeps a nearest-first list
 * of them for on-screen markers. Start turns the search names into a set of matching prefab
 * hashes, using a table of prefab descriptions cached per scene. After that, Refresh walks the
 * scene's loaded instances on every call; on the host, Tick drives a sweep of the saved ZDO sector
 * lists, with a budget per call, and publishes the finished results for Refresh to merge in. Mark
 * takes markers from SeeItems' pool for the first hits and recycles those not stamped on that
 * pass, and Follow repositions them. Clear and Forget drop all search state, and the counts and
 * tallies feed the text built by Counts, ObjectsPart, HoldsPart and LogSearch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Tuneups
{
    // seeitems finds objects too: matching a name also marks world objects by it, the way items are matched - chests and other storage,
    // pickables (by their own name or the item they give), ore deposits, rocks, building pieces and the like. A loaded chest, cart, ship
    // or grave holding a matching item is marked, its label showing what it holds. The game that hosts the world also finds matching
    // objects and loose items that aren't loaded around you, from the world's saved objects, marked where they are saved. A client lists
    // only what its game has loaded. Only the player's own screen shows the markers: nothing is sent to other players or saved.

    internal static class SeeObjects
    {
        /// <summary>
        /// The config key; Bind registers it under the console-commands section with Description as
        /// its help text.
        /// </summary>
        internal const string Key = "seeitems finds objects too";

        /// The longest radius allowed for the object markers.
        internal const float MaxRadius = 2000f;

        /// The world's saved objects are swept at most once every this many seconds while looking, at most this many of them a frame.
        internal const float SweepSeconds = 3f;
        /// <summary>
        /// The budget is counted in ZDOs, but RunSweep subtracts whole sector lists, so one call
        /// can overshoot it. For example, lists of 30000 and 15000 are both read, since 10000 is
        /// still left after the first, and the budget ends at -5000.
        /// </summary>
        internal const int SweepBudget = 40000;

        /// How far above an object's position its marker sits.
        internal const float LiftObject = 1.2f;

        internal const string Description = "With this on, seeitems <name> also marks world objects whose name matches, the same way items are matched (the name the game shows in your language or the prefab name, any part of it, any case, spaces optional): every chest and other storage (placed chests, treasure chests, Raven Isle's hoards, carts' and ships' storage, other mods' chests), pickables (by their own name or the item they give: seeitems raspberries), ore deposits, rocks, beehives, building pieces, item stands and so on. seeitems chest marks every chest. A loaded chest (or cart, ship, grave) holding a matching item is marked too, with what it holds: Chest: 30 Iron. The game that hosts the world also finds matching objects and loose items that aren't loaded around you (anywhere in the world it has saved), marked at their saved place with (not loaded) in the label; the marker moves onto the real object once it loads. A player who joins someone else's world finds only what is loaded around them (their game knows nothing else). The radius you type may then be up to 2000 metres. seeitems all still means loose items only, within 500 metres at most. At most the 64 nearest are marked, loose items and objects together. Only your own screen shows them: nothing is sent to other players or saved. Off: seeitems marks only loose items, within 500 metres at most. Each player's own setting.";

        /// <summary>
        /// Stays null until Bind runs, and On treats that as off.
        /// </summary>
        internal static ConfigEntry<bool> Setting;

        /// <summary>One kind of object, by prefab: what it is called and everything it would be matched by (the container's, the piece's or the pickable's name,
        /// the item a pickable gives, any MonoBehaviour's m_name and the hover text).</summary>
        internal sealed class PrefabInfo
        {
            /// <summary>
            /// The key this prefab was stored under in the prefab table. ZDO.GetPrefab values are
            /// compared against it.
            /// </summary>
            public int                Hash;
            /// <summary>
            /// The GameObject's name: always one of the match names, the display fallback in
            /// ShownOf, and the name used in log lines.
            /// </summary>
            public string             Prefab      = "";
            /// <summary>
            /// Describe sets it with the precedence Item, then Container, then Pickable, then
            /// Other.
            /// </summary>
            public Kind               Kind;
            /// <summary>What this kind is called in plain words: the first of these names that isn't empty.</summary>
            public string             Shown       = "";
            /// <summary>
            /// Normalised and de-duplicated by NamesOf. Matches and IsKnown test it by substring.
            /// </summary>
            public List<string>       Names       = new List<string>();
            /// <summary>
            /// True when a Container sits on the prefab or on any child, inactive ones included.
            /// Start puts every such hash into s_boxHashes so that loaded instances get their
            /// contents checked.
            /// </summary>
            public bool               HasContainer;
            /// <summary>A creature (a Character): such a prefab is never a name candidate, though it still counts as storage when it carries a Container.</summary>
            public bool               Creature;
        }

        /// <summary>A matching object: loaded (View) or only saved (Zdo), with its distance and, for storage holding a match, the container.</summary>
        internal struct Hit
        {
            /// <summary>
            /// Null for a hit known only from saved data. Mark uses this to choose the ZDO marker
            /// map, and Label uses it to add "(not loaded)".
            /// </summary>
            public ZNetView           View;
            public ZDO                Zdo;
            public PrefabInfo         Info;
            /// <summary>
            /// World position. Refresh re-reads it from the ZDO for saved hits on each merge.
            /// </summary>
            public Vector3            At;
            /// <summary>
            /// Squared distance, and the sort key Keep orders by. In s_zdoNew it is measured from
            /// the sweep's origin; in Hits, from the position passed to Refresh.
            /// </summary>
            public float              D2;
            /// <summary>
            /// 1 for objects. Only saved loose items carry the ZDO's stack value, clamped to at
            /// least 1.
            /// </summary>
            public int                Stack;
            /// <summary>
            /// Set only when the object is storage holding a matching item. Label then shows the
            /// contents instead of the stack.
            /// </summary>
            public Container          Box;
        }

        /// <summary>
        /// Each member's int value indexes the four-slot count arrays (LoadedByKind, UnloadedByKind
        /// and the sweep's copies), so those arrays have one slot per member.
        /// </summary>
        internal enum Kind
        {
            Other,
            Container,
            Pickable,
            Item
        }

        /// <summary>
        /// The cap on Hits and on s_zdoNew, and so on the number of object markers Mark can bind.
        /// </summary>
        internal static int Most { get { return 64; } }

        /// <summary>
        /// Built lazily by Prefabs and kept across searches; Forget does not clear it.
        /// </summary>
        private static Dictionary<int, PrefabInfo> s_prefabs;
        /// <summary>
        /// The scene the cached table came from. Any other ZNetScene instance makes Prefabs rebuild
        /// the table.
        /// </summary>
        private static ZNetScene s_prefabsFrom;
        /// <summary>
        /// Caches the m_name field per component type, including a null result, so reflection runs
        /// once per type.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<System.Type, System.Reflection.FieldInfo> s_nameFields =
            new System.Collections.Generic.Dictionary<System.Type, System.Reflection.FieldInfo>();

        /// <summary>
        /// A private copy of the search names given to Start. Every matcher here reads it.
        /// </summary>
        private static List<string>      s_names          = new List<string>();
        /// <summary>
        /// The query as typed; it is used only in log text.
        /// </summary>
        private static string            s_asked          = "";
        /// <summary>
        /// Hashes of prefab kinds whose names match the search (creatures excluded). RunSweep
        /// filters saved ZDOs by it, and NameMatch uses it as a shortcut.
        /// </summary>
        private static readonly HashSet<int> s_hashes     = new HashSet<int>();
        /// <summary>
        /// Every prefab hash with storage, whatever the search; only these loaded instances have
        /// their contents checked.
        /// </summary>
        private static readonly HashSet<int> s_boxHashes  = new HashSet<int>();

        /// <summary>
        /// The hover-name match result per loaded view, cached after the first read. Refresh prunes
        /// destroyed views once it holds more than 4096 entries.
        /// </summary>
        private static readonly Dictionary<ZNetView, bool> s_hover = new Dictionary<ZNetView, bool>();
        /// <summary>
        /// The Container found under each loaded view, cached even when null.
        /// </summary>
        private static readonly Dictionary<ZNetView, Container> s_boxes = new Dictionary<ZNetView, Container>();
        /// <summary>
        /// The held-item match result per item kind (its shared data), so all stacks of one kind
        /// share one test.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, bool> s_heldMatch = new Dictionary<ItemDrop.ItemData.SharedData, bool>();

        internal static bool             Active      { get { return s_active; } }
        internal static bool             Host        { get { return s_host; } }
        private static bool              s_active;
        private static bool              s_host;
        /// <summary>
        /// Guards a one-time warning. Forget does not reset it, so the warning appears once per
        /// session.
        /// </summary>
        private static bool              s_sweepTold;
        private static bool              s_listTold;

        /// <summary>Matching objects, nearest first (at most Most), with the chest, if any, holding a match.</summary>
        internal static readonly List<Hit> Hits = new List<Hit>();

        /// <summary>How many matching objects are loaded within the radius.</summary>
        internal static int              LoadedObjects;

        /// <summary>How many matching objects the world has saved beyond what's loaded (host only).</summary>
        internal static int              UnloadedObjects;

        /// <summary>How many loaded chests, carts, ships and graves hold a matching item (their contents are revealed).</summary>
        internal static int              Holding;

        /// <summary>How many matching loose items the saved world has beyond those loaded (host only).</summary>
        internal static int              UnloadedItems;

        /// <summary>
        /// Counts per shown name of loaded name-matched objects. While tallying, Refresh rebuilds
        /// it on every call.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> s_tallyLoaded = new System.Collections.Generic.Dictionary<string, int>();
        /// <summary>
        /// Counts per shown name of saved objects that aren't loaded. Saw adds to it only while
        /// tallying, and only Start and Forget clear it.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> s_tallyUnloaded = new System.Collections.Generic.Dictionary<string, int>();

        /// <summary>
        /// Start turns tallying on and LogSearch turns it off, so the tallies describe the pass
        /// that was reported.
        /// </summary>
        private static bool              s_tally;                 // this pass tallies what was found, by name (the searched for line only)

        /// <summary>
        /// -1 means no count has been seen yet, so the first Refresh after Start records the total
        /// without logging a change.
        /// </summary>
        private static int               s_lastCount = -1;
        /// <summary>
        /// Only the Other, Container and Pickable slots get filled. Items are counted in
        /// UnloadedItems instead, and loaded items are skipped entirely.
        /// </summary>
        internal static readonly int[]   LoadedByKind   = new int[4];
        internal static readonly int[]   UnloadedByKind = new int[4];

        /// <summary>
        /// The queue of sector indices for the current sweep, consumed from s_sweepAt onward.
        /// </summary>
        private static readonly System.Collections.Generic.List<uint> s_sectors = new System.Collections.Generic.List<uint>();
        /// <summary>
        /// The hits from the last completed sweep; this is what Refresh merges.
        /// </summary>
        private static readonly System.Collections.Generic.List<Hit>  s_zdoNear = new System.Collections.Generic.List<Hit>();
        /// <summary>
        /// Hits gathered by the sweep in progress. RunSweep swaps them into s_zdoNear only once the
        /// sweep is complete, so a half-read world is never shown.
        /// </summary>
        private static readonly System.Collections.Generic.List<Hit>  s_zdoNew  = new System.Collections.Generic.List<Hit>();
        /// <summary>
        /// Counts for the sweep in progress. They are copied into the s_pub fields only when the
        /// sweep completes.
        /// </summary>
        private static readonly int[] s_newByKind = new int[4];
        private static int s_newObjects;
        private static int s_newItems;
        /// <summary>
        /// The published counts of the last complete sweep. Refresh starts from these and subtracts
        /// stale hits.
        /// </summary>
        private static readonly int[] s_pubByKind = new int[4];
        private static int s_pubObjects;
        private static int s_pubItems;
        private static float             s_radius;
        /// <summary>
        /// The Time.time at which Tick may start the next sweep.
        /// </summary>
        private static float             s_nextSweep;
        private static int               s_sweepAt;
        /// <summary>
        /// The number of saved ZDOs examined, reported only by LogSearch.
        /// </summary>
        private static int               s_sweepZdos;
        private static bool              s_sweeping;
        /// <summary>
        /// The position the sweep measures distances from, fixed for the whole sweep even if the
        /// player moves.
        /// </summary>
        private static UnityEngine.Vector3 s_sweepFrom;
        /// <summary>
        /// One cap of 60 shared by Log and LogSearch. It is never reset.
        /// </summary>
        private static int               s_logs;
        /// <summary>
        /// Limits count-change log lines to 10 per search; Start resets it.
        /// </summary>
        private static int               s_countLogs;
        /// <summary>
        /// Limits hover-name warnings to 5 in all. It is never reset.
        /// </summary>
        private static int               s_errors;

        /// <summary>
        /// Reads the scene's private table of loaded instances. It is null when that field isn't
        /// found with this type, and Refresh then marks no loaded objects.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> InstancesOf =
            Ref<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

        /// <summary>
        /// Reads the scene's private hash-to-prefab table. Prefabs uses it to add entries that
        /// aren't in m_prefabs.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> NamedOf =
            Ref<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");

        /// <summary>
        /// Reads ZDOMan's per-sector lists of saved ZDOs, indexed by sector number. Without it,
        /// RunSweep stops every sweep at once.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> SectorsOf =
            Ref<ZDOMan, List<ZDO>[]>("m_objectsBySector");

        /// <summary>
        /// Reads ZDOMan's separate portal lists, which RunSweep adds once at the end of each sweep.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZoneSystem.SectorIndex, List<ZDO>>> PortalsOf =
            Ref<ZDOMan, Dictionary<ZoneSystem.SectorIndex, List<ZDO>>>("m_portalObjects");

        /// <summary>
        /// Must run before On, Start or the change handler matter, since Setting is null until
        /// then.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // Defaults to on.
            Setting = config.Bind("14 - Console commands", Key, true, Description);
            Setting.SettingChanged += (s, e) =>
            {
                // Only switching off during an active search does anything here. Switching on
                // takes effect with the next Start.
                if (!Setting.Value && s_active)
                {
                    // Destroys this class's markers and resets its search state; the loose-item
                    // markers are handled outside this class.
                    Clear();
                    Log("turned off in the settings: object markers taken away, loose items still marked");
                }
            };
        }

        /// <summary>
        /// Null-safe: an unbound setting counts as off.
        /// </summary>
        internal static bool On() { return Setting != null && Setting.Value; }

        /// <summary>Objects are searched for when the setting is on and the search isn't "all".</summary>
        internal static bool Wanted(bool on, bool all) { return on && !all; }

        /// <summary>
        /// Returns null instead of throwing when the field is missing, static, or of a different
        /// type than TF. Every accessor call therefore checks for null first.
        /// </summary>
        private static AccessTools.FieldRef<TC, TF> Ref<TC, TF>(string name)
        {
            try
            {
                FieldInfo f = AccessTools.Field(typeof(TC), name);
                return f != null && !f.IsStatic && f.FieldType == typeof(TF) ? AccessTools.FieldRefAccess<TC, TF>(f) : null;
            }
            catch { return null; }
        }

        /// <summary>A MonoBehaviour's own name field (m_name), if it has one and it is a string right now.</summary>
        private static string NameField(Component c)
        {
            // Unity's overloaded null check, so a destroyed component is also treated as null.
            if (c == null) { return null; }
            Type t = c.GetType();
            FieldInfo f;
            // A type with no usable field caches null, so the lookup isn't repeated.
            if (!s_nameFields.TryGetValue(t, out f))
            {
                try { f = AccessTools.Field(t, "m_name"); } catch { f = null; }
                // Only an instance field of type string is accepted.
                if (f != null && (f.IsStatic || f.FieldType != typeof(string))) { f = null; }
                s_nameFields[t] = f;
            }
            // GetValue returns the field's current value, and the as-cast yields null for a null
            // value. Exceptions also yield null.
            try { return f != null ? f.GetValue(c) as string : null; } catch { return null; }
        }

        /// <summary>
        /// Returns the prefab table for the current ZNetScene, building it once per scene.
        /// </summary>
        internal static Dictionary<int, PrefabInfo> Prefabs()
        {
            ZNetScene scene = ZNetScene.instance;
            // Without a scene, this returns the last table, or a fresh empty one that isn't
            // cached.
            if (scene == null) { return s_prefabs ?? new Dictionary<int, PrefabInfo>(); }
            if (s_prefabs != null && s_prefabsFrom == scene) { return s_prefabs; }

            Dictionary<int, PrefabInfo> all = new Dictionary<int, PrefabInfo>();
            int failed = 0, boxes = 0, picks = 0;
            // The first hash seen wins and duplicates are skipped. A prefab whose Describe throws
            // is counted as failed and left out of the table.
            void Look(GameObject go, int hash)
            {
                if (go == null || all.ContainsKey(hash)) { return; }
                try
                {
                    PrefabInfo info = Describe(go, hash);
                    all[hash] = info;
                    if (info.HasContainer) { boxes++; }
                    if (info.Kind == Kind.Pickable) { picks++; }
                }
                catch { failed++; }
            }

            // Prefabs in the scene's list are keyed by the stable hash of their name.
            if (scene.m_prefabs != null)
            {
                foreach (GameObject go in scene.m_prefabs)
                {
                    if (go != null) { Look(go, go.name.GetStableHashCode()); }
                }
            }
            // Named prefabs use the table's own keys, and add only hashes not already seen from
            // m_prefabs.
            Dictionary<int, GameObject> named = NamedOf != null ? NamedOf(scene) : null;
            if (named != null)
            {
                foreach (KeyValuePair<int, GameObject> kv in named) { Look(kv.Value, kv.Key); }
            }
            s_prefabs = all;
            s_prefabsFrom = scene;
            // Summarised once per rebuild; the message counts toward the shared log cap.
            Log(all.Count + " kinds of object known (" + boxes + " with storage, " + picks + " pickables)" + (failed > 0 ? ", " + failed + " couldn't be read" : "") + ", for names.");
            return all;
        }

        /// <summary>
        /// Gathers every name a prefab could be matched or shown by, and works out its Kind.
        /// </summary>
        private static PrefabInfo Describe(GameObject go, int hash)
        {
            PrefabInfo info = new PrefabInfo { Hash = hash, Prefab = go.name };
            ItemDrop item = go.GetComponent<ItemDrop>();
            // Creature prefabs stay in the table, so their storage can still count, but Start and
            // IsKnown never match them by name.
            info.Creature = go.GetComponent<Character>() != null;
            Container box = go.GetComponentInChildren<Container>(true);     // a chest's Container is on the same object; a cart's or a grave's may be on a child
            Pickable pick = go.GetComponent<Pickable>();
            Piece piece = go.GetComponent<Piece>();
            bool hasBox = box != null;
            info.HasContainer = hasBox;
            // Names from the container and the piece go through SeeCreatures.Shown. A missing
            // component gives "", which NamesOf drops.
            string boxName = box != null ? SeeCreatures.Shown(box.m_name) : "";
            string pieceName = piece != null ? SeeCreatures.Shown(piece.m_name) : "";
            string pickName = "", pickItem = "", pickItemName = "";
            if (pick != null)
            {
                pickName = SeeCreatures.Shown(pick.m_overrideName);
                // A pickable contributes its override name, the prefab name of the item it gives,
                // and that item's shown name.
                if (pick.m_itemPrefab != null)
                {
                    pickItem = pick.m_itemPrefab.name;
                    ItemDrop ip = pick.m_itemPrefab.GetComponent<ItemDrop>();
                    if (ip != null && ip.m_itemData?.m_shared != null) { pickItemName = SeeCreatures.Shown(ip.m_itemData.m_shared.m_name); }
                }
            }
            List<string> other = new List<string>();
            // The prefab's own item name comes first. Then come m_name values from every other
            // MonoBehaviour; the four component types already read are skipped so their names
            // aren't added twice.
            if (item != null && item.m_itemData?.m_shared != null) { other.Add(SeeCreatures.Shown(item.m_itemData.m_shared.m_name)); }
            foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
            {
                if (mb == null || mb is Container || mb is Piece || mb is Pickable || mb is ItemDrop) { continue; }
                string n = NameField(mb);
                if (!string.IsNullOrEmpty(n)) { other.Add(SeeCreatures.Shown(n)); }
            }
            HoverText hover = go.GetComponent<HoverText>();
            // Hover text is added last, after the other names.
            if (hover != null && !string.IsNullOrEmpty(hover.m_text)) { other.Add(SeeCreatures.Shown(hover.m_text)); }

            // For example, a prefab carrying both ItemDrop and Container is an Item, and a
            // Pickable with a Container is a Container.
            info.Kind = item != null ? Kind.Item : hasBox ? Kind.Container : pick != null ? Kind.Pickable : Kind.Other;
            info.Names = NamesOf(go.name, boxName, pieceName, pickName, pickItem, pickItemName, other);
            info.Shown = ShownOf(go.name, boxName, pieceName, pickName, pickItemName, other);
            return info;
        }

        /// <summary>Is there any non-creature kind of object with a name containing this one?</summary>
        internal static bool IsKnown(string n)
        {
            // Empty input returns false at once, since every name contains the empty string.
            if (n.Length == 0) { return false; }
            foreach (PrefabInfo p in Prefabs().Values)
            {
                if (p.Creature) { continue; }
                // A substring test against normalised names, so the caller's n only matches if it
                // is written in that same form.
                foreach (string name in p.Names) { if (name.Contains(n)) { return true; } }
            }
            return false;
        }

        /// <summary>The names an object could be matched by: the prefab's and everything it's called (any field carrying a name, the hover name),
        /// normalised, empty ones left out, de-duplicated.</summary>
        internal static List<string> NamesOf(string prefab, string boxName, string pieceName, string pickName, string pickItem, string pickItemName, IEnumerable<string> other)
        {
            // Keeps the order the names are given in, with the prefab name first.
            List<string> names = new List<string>();
            void Add(string s)
            {
                string n = SeeCreatures.Norm(s);
                // Blank names after normalising are dropped, and repeats are removed by a linear
                // Contains, which is cheap for such short lists.
                if (n.Length > 0 && !names.Contains(n)) { names.Add(n); }
            }
            Add(prefab);
            Add(boxName);
            Add(pieceName);
            Add(pickName);
            Add(pickItem);
            Add(pickItemName);
            if (other != null) { foreach (string s in other) { Add(s); } }
            return names;
        }

        /// <summary>What an object is called for display: its own name where it has one (a chest's Container m_name, a building piece's name, a pickable's name override or the item it gives, or another field that carries one), else its prefab name.</summary>
        internal static string ShownOf(string prefab, string boxName, string pieceName, string pickName, string pickItemName, IEnumerable<string> other)
        {
            // The first name that normalises to something non-empty wins, in this priority order.
            // For example, a prefab with both a container name and a piece name is shown by its
            // container name. The returned string is the raw name with tags stripped, not the
            // normalised one.
            string[] fields = { boxName, pieceName, pickName, pickItemName };
            foreach (string f in fields) { if (SeeCreatures.Norm(f).Length > 0) { return SeeCreatures.StripTags(f); } }
            // The remaining names are tried in the order Describe collected them.
            if (other != null) { foreach (string o in other) { if (SeeCreatures.Norm(o).Length > 0) { return SeeCreatures.StripTags(o); } } }
            return prefab ?? "";
        }

        /// <summary>Does any search name find any of an object's names (any part of the name)?</summary>
        internal static bool Matches(IList<string> search, IList<string> names)
        {
            // Null lists give false.
            if (search == null || names == null) { return false; }
            foreach (string s in search)
            {
                // Empty search names are skipped, since they would match every object.
                if (s.Length == 0) { continue; }
                foreach (string n in names) { if (n.Contains(s)) { return true; } }
            }
            return false;
        }

        /// <summary>What a chest holds, as "30 Iron, 10 Eitr".</summary>
        internal static string HeldText(IList<KeyValuePair<string, int>> held)
        {
            // Pairs keep their given order, each written as "count name". An empty list gives "".
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int> kv in held) { parts.Add(kv.Value + " " + kv.Key); }
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>What a chest holding the matching item is called: "Chest: 3 Raspberry  25 m" (its own name, the held items, how far away).</summary>
        internal static string HoldsLabel(string box, string held, float metres) { return box + ": " + held + "  " + Mathf.RoundToInt(metres) + " m"; }

        /// <summary>The label for a seeitems marker belonging to an object: its own name, a stack of 2+ ("Chest ×2"),
        /// "(not loaded)" when only its saved place is known, and how far away.</summary>
        internal static string LabelText(string name, int stack, bool loaded, float metres)
        {
            // For example, ("Chest", 2, false, 24.6f) gives "Chest ×2 (not loaded)  25 m". A stack
            // of 0 or 1 adds nothing.
            return name + (stack > 1 ? " ×" + stack : "") + (loaded ? "" : " (not loaded)") + "  " + Mathf.RoundToInt(metres) + " m";
        }

        // ---- finding: the loaded things, and (host) the world's saved objects by sectors ----

        /// <summary>Keeps a hit list nearest-first and at most most long, cutting the farther end off as the nearer ones come in.</summary>
        internal static void Keep(List<Hit> list, Hit h, int most)
        {
            // Inserts h in order of D2 and drops the farthest entry when the list is full. Equal
            // distances keep their arrival order, because the search finds the first index with a
            // larger D2.
            int n = list.Count;
            // Returns without change when most is 0 or less, or when the list is full and h is not
            // nearer than its last entry.
            if (most <= 0 || (n >= most && h.D2 >= list[n - 1].D2)) { return; }
            int i = 0, hi = n;
            while (i < hi)
            {
                int mid = (i + hi) >> 1;
                // For example, with most 3, D2s [4, 9, 16] and a new 9, i ends at 2; 16 is removed
                // and the list becomes [4, 9, 9].
                if (list[mid].D2 <= h.D2) { i = mid + 1; } else { hi = mid; }
            }
            if (n >= most) { list.RemoveAt(n - 1); }
            list.Insert(i, h);
        }

        /// <summary>
        /// Begins a search: discards any previous search, records the query, resolves the matching
        /// kinds and, on the host, runs the first sweep.
        /// </summary>
        internal static void Start(List<string> names, string asked, float radius, Vector3 me)
        {
            Clear();
            // The names are copied, so later changes to the caller's list don't affect the search.
            s_names = new List<string>(names);
            s_asked = asked ?? "";
            s_radius = radius;
            s_active = true;
            s_tally = true;
            s_tallyLoaded.Clear();       // counts from here on
            s_tallyUnloaded.Clear();
            // Host or client is fixed for the whole search. Only the host, whose ZDOMan has the
            // whole world, sweeps saved objects.
            s_host = ZNet.instance != null && ZNet.instance.IsServer();
            s_countLogs = 0;
            s_lastCount = -1;
            foreach (PrefabInfo p in Prefabs().Values)
            {
                if (p.HasContainer) { s_boxHashes.Add(p.Hash); }
                // Every storage kind is recorded, but only non-creature kinds with a matching name
                // join s_hashes.
                if (!p.Creature && Matches(s_names, p.Names)) { s_hashes.Add(p.Hash); }
            }
            if (s_host && s_hashes.Count > 0)
            {
                // The first sweep runs with an unlimited budget, so the first Refresh already has
                // saved results. Tick then sweeps again every SweepSeconds within SweepBudget.
                BeginSweep(me);
                RunSweep(int.MaxValue);
                s_nextSweep = Time.time + SweepSeconds;
            }
        }

        /// <summary>
        /// Does nothing on a client, when inactive, or when no kind matches. A running sweep
        /// continues with one budget's worth.
        /// </summary>
        internal static void Tick()
        {
            if (!s_active || !s_host || s_hashes.Count == 0) { return; }
            if (s_sweeping) { RunSweep(SweepBudget); return; }
            Player me = Player.m_localPlayer;
            // A new sweep starts only once the interval has passed and a local player exists,
            // measured from that player's current position.
            if (me == null || Time.time < s_nextSweep) { return; }
            s_nextSweep = Time.time + SweepSeconds;
            BeginSweep(me.transform.position);
            RunSweep(SweepBudget);
        }

        /// <summary>
        /// Queues the square of sectors around me that covers the radius and resets only the
        /// in-progress counters. Refresh keeps showing the published results until the new sweep
        /// completes.
        /// </summary>
        private static void BeginSweep(Vector3 me)
        {
            s_sectors.Clear();
            s_zdoNew.Clear();
            System.Array.Clear(s_newByKind, 0, 4);
            s_newObjects = s_newItems = 0;
            s_sweepAt = 0;
            s_sweepZdos = 0;
            s_sweepFrom = me;
            Vector2s zone = ZoneSystem.GetZone(me);
            // One extra ring covers the zone edges. For example, a radius of 3.2 zone sizes gives
            // n = 5, an 11 × 11 square.
            int n = Mathf.CeilToInt(s_radius / ZoneSystem.c_ZoneSize) + 1;
            bool first = false;
            for (int y = zone.y - n; y <= zone.y + n; y++)
            {
                for (int x = zone.x - n; x <= zone.x + n; x++)
                {
                    uint sectorIndex = ZoneSystem.SectorToIndex(x, y).Sector;
                    // Index 0 is queued at most once, so repeated zeros in the square never read
                    // that sector twice.
                    if (sectorIndex == 0)
                    {
                        if (first) { continue; }
                        first = true;
                    }
                    s_sectors.Add(sectorIndex);
                }
            }
            s_sweeping = true;
        }

        /// <summary>
        /// Counts one saved ZDO of a matching kind that lies within the radius and isn't loaded,
        /// and offers it to s_zdoNew.
        /// </summary>
        private static void Saw(ZDO zdo, ZNetScene scene, Dictionary<int, PrefabInfo> prefabs, float r2)
        {
            Vector3 at = zdo.GetPosition();
            float d2 = (at - s_sweepFrom).sqrMagnitude;
            if (d2 > r2) { return; }
            PrefabInfo info;
            if (!prefabs.TryGetValue(zdo.GetPrefab(), out info)) { return; }
            // A ZDO with a loaded instance is skipped, because Refresh counts it from the scene.
            if (scene != null && scene.FindInstance(zdo) != null) { return; }   // loaded: found by the objects sweep
            // Loose items count only as UnloadedItems, never in the per-kind array or the tally.
            if (info.Kind == Kind.Item) { s_newItems++; }
            else
            {
                s_newObjects++;
                s_newByKind[(int)info.Kind]++;
            }
            if (s_tally && info.Kind != Kind.Item)
            {
                int n;
                s_tallyUnloaded.TryGetValue(info.Shown, out n);
                s_tallyUnloaded[info.Shown] = n + 1;
            }
            // The counts above include every match in range. Only the nearest Most are kept, and
            // this check skips building a Hit that Keep would reject.
            if (s_zdoNew.Count >= Most && d2 >= s_zdoNew[s_zdoNew.Count - 1].D2) { return; }
            int stack = info.Kind == Kind.Item ? Math.Max(1, zdo.GetInt(ZDOVars.s_stack, 1)) : 1;
            Keep(s_zdoNew, new Hit { Zdo = zdo, Info = info, At = at, D2 = d2, Stack = stack }, Most);
        }

        /// <summary>Reads a batch of the queued sectors (budget ZDOs at most). Matching loose items that aren't loaded are tallied here too.</summary>
        private static void RunSweep(int budget)
        {
            // Without the sector lists, the sweep stops at once and only loaded objects are found.
            List<ZDO>[] sectors = ZDOMan.instance != null && SectorsOf != null ? SectorsOf(ZDOMan.instance) : null;
            if (sectors == null)
            {
                s_sweeping = false;
                if (!s_sweepTold) { s_sweepTold = true; TuneupsPlugin.Log?.LogWarning("seeitems objects: the world's saved objects (ZDOMan's sector lists) weren't found; only loaded objects are marked."); }
                return;
            }
            ZNetScene scene = ZNetScene.instance;
            Dictionary<int, PrefabInfo> prefabs = Prefabs();
            float r2 = s_radius * s_radius;
            // Each sector costs its full list length against the budget, however few of its ZDOs
            // match.
            while (s_sweepAt < s_sectors.Count && budget > 0)
            {
                uint idx = s_sectors[s_sweepAt++];
                // An index past the end of the array is treated as an empty sector.
                List<ZDO> list = idx < sectors.Length ? sectors[idx] : null;
                if (list == null) { continue; }
                budget -= list.Count;
                s_sweepZdos += list.Count;
                for (int j = 0; j < list.Count; j++)
                {
                    ZDO zdo = list[j];
                    if (zdo == null || !s_hashes.Contains(zdo.GetPrefab())) { continue; }
                    Saw(zdo, scene, prefabs, r2);
                }
            }
            // The budget ran out first; the rest of the queue is read on the next Tick.
            if (s_sweepAt < s_sectors.Count) { return; }
            // portals: kept on their own list
            Dictionary<ZoneSystem.SectorIndex, List<ZDO>> portals = PortalsOf != null ? PortalsOf(ZDOMan.instance) : null;
            if (portals != null)
            {
                foreach (List<ZDO> list in portals.Values)
                {
                    if (list == null) { continue; }
                    foreach (ZDO zdo in list)
                    {
                        if (zdo == null || !s_hashes.Contains(zdo.GetPrefab())) { continue; }
                        Saw(zdo, scene, prefabs, r2);
                    }
                }
            }
            // Publishes the sweep: its hits and counts replace the previous ones together.
            s_zdoNear.Clear();
            s_zdoNear.AddRange(s_zdoNew);
            s_zdoNew.Clear();
            System.Array.Copy(s_newByKind, s_pubByKind, 4);
            s_pubObjects = s_newObjects;
            s_pubItems = s_newItems;
            s_sweeping = false;
        }

        /// <summary>
        /// Rebuilds Hits and every count from scratch on each call. When inactive or without a
        /// scene, all counts are left at zero.
        /// </summary>
        internal static void Refresh(Vector3 me)
        {
            Hits.Clear();
            UnloadedItems = Holding = UnloadedObjects = LoadedObjects = 0;
            System.Array.Clear(LoadedByKind, 0, 4);
            System.Array.Clear(UnloadedByKind, 0, 4);
            if (!s_active) { return; }
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) { return; }
            Dictionary<int, PrefabInfo> prefabs = Prefabs();
            Dictionary<ZDO, ZNetView> instances = InstancesOf != null ? InstancesOf(scene) : null;
            float r2 = s_radius * s_radius;

            // The loaded tally is rebuilt on every call, while the unloaded tally keeps what the
            // sweeps added.
            if (s_tally) { s_tallyLoaded.Clear(); }

            // the loaded things: an object counts when its name matches, or when it is storage holding a matching item
            // (then it is marked with what it holds).
            if (instances == null)
            {
                if (!s_listTold) { s_listTold = true; TuneupsPlugin.Log?.LogWarning("seeitems objects: the game's list of loaded objects (ZNetScene.m_instances) wasn't found; loaded objects aren't marked."); }
            }
            else
            {
                foreach (KeyValuePair<ZDO, ZNetView> kv in instances)
                {
                    ZDO zdo = kv.Key;
                    ZNetView view = kv.Value;
                    if (zdo == null || view == null) { continue; }
                    Vector3 at = zdo.GetPosition();
                    float d2 = (at - me).sqrMagnitude;
                    if (d2 > r2) { continue; }
                    PrefabInfo info;
                    // Only kinds in the prefab table are considered, and loose items are left out
                    // of this loop.
                    if (!prefabs.TryGetValue(zdo.GetPrefab(), out info) || info.Kind == Kind.Item) { continue; }
                    // Storage holding a matching item counts under Holding instead of
                    // LoadedObjects, even when its name matches as well.
                    Container box = s_boxHashes.Contains(info.Hash) ? Holds(view) : null;
                    // Without a held match, creatures never count, and anything else counts only
                    // by a name match.
                    if (box == null && (info.Creature || !NameMatch(view, info))) { continue; }
                    if (box != null) { Holding++; } else
                    {
                        LoadedObjects++;
                        LoadedByKind[(int)info.Kind]++;
                        if (s_tally)
                        {
                            int n;
                            s_tallyLoaded.TryGetValue(info.Shown, out n);
                            s_tallyLoaded[info.Shown] = n + 1;
                        }
                    }
                    // Skips building a Hit that Keep would reject anyway.
                    if (Hits.Count >= Most && d2 >= Hits[Hits.Count - 1].D2) { continue; }
                    Keep(Hits, new Hit { View = view, Zdo = zdo, Info = info, At = at, D2 = d2, Stack = 1, Box = box }, Most);
                }
            }

            if (s_host)
            {
                // Starts from the last complete sweep's counts, then corrects them for the hits
                // below.
                UnloadedObjects = s_pubObjects;
                UnloadedItems = s_pubItems;
                System.Array.Copy(s_pubByKind, UnloadedByKind, 4);
                foreach (Hit h in s_zdoNear)
                {
                    ZDO zdo = h.Zdo;
                    // A ZDO that was destroyed, or now holds another prefab, counts as gone.
                    bool gone = zdo == null || !zdo.IsValid() || zdo.GetPrefab() != h.Info.Hash;
                    float d2 = gone ? 0f : (zdo.GetPosition() - me).sqrMagnitude;
                    // Hits that are gone, out of range from the current position, or loaded now
                    // (and so counted above) are subtracted from the published counts, clamped at
                    // 0. This keeps them from being counted twice or shown stale.
                    if (gone || d2 > r2 || scene.FindInstance(zdo) != null)
                    {
                        if (h.Info.Kind == Kind.Item) { UnloadedItems = Math.Max(0, UnloadedItems - 1); }
                        else
                        {
                            UnloadedObjects = Math.Max(0, UnloadedObjects - 1);
                            UnloadedByKind[(int)h.Info.Kind] = Math.Max(0, UnloadedByKind[(int)h.Info.Kind] - 1);
                        }
                        continue;
                    }
                    // Hit is a struct, so this copy gets the fresh position and distance without
                    // changing the stored sweep hit.
                    Hit far = h;
                    far.At = zdo.GetPosition();
                    far.D2 = d2;
                    Keep(Hits, far, Most);
                }
            }

            // The caches are pruned of destroyed views only after they pass 4096 entries, which
            // keeps the scan rare.
            if (s_hover.Count > 4096) { Prune(s_hover); }
            if (s_boxes.Count > 4096) { Prune(s_boxes); }

            int total = Total;
            if (total != s_lastCount)
            {
                // The first total after Start only sets s_lastCount. Later changes are logged, at
                // most 10 per search.
                if (s_lastCount >= 0 && s_countLogs++ < 10) { Log("found " + Counts() + " for " + s_asked + " within " + DevCommands.Metres(s_radius) + " now (was " + s_lastCount + " in all)."); }
                s_lastCount = total;
            }
        }

        /// <summary>
        /// Removes destroyed views, which Unity reports as equal to null. They are collected first
        /// because a dictionary can't change while being enumerated.
        /// </summary>
        private static void Prune<TV>(Dictionary<ZNetView, TV> d)
        {
            List<ZNetView> gone = new List<ZNetView>();
            foreach (ZNetView v in d.Keys) { if (v == null) { gone.Add(v); } }
            foreach (ZNetView v in gone) { d.Remove(v); }
        }

        /// <summary>Does a loaded object match by name: its kind matched, or else its hover name does (read once per object).</summary>
        private static bool NameMatch(ZNetView view, PrefabInfo info)
        {
            // A matching kind settles it. Otherwise the object's own hover name can still match,
            // for instances whose names differ from their prefab's.
            if (s_hashes.Contains(info.Hash)) { return true; }
            bool match;
            if (s_hover.TryGetValue(view, out match)) { return match; }
            match = false;
            try
            {
                string hover = view.GetComponent<Hoverable>()?.GetHoverName();
                // Only a non-empty hover name is tested; its result, false included, is cached for
                // this view.
                if (!string.IsNullOrEmpty(hover)) { match = SeeCreatures.NameMatches(s_names, "", SeeCreatures.Norm(hover), ""); }
            }
            catch (Exception e)
            {
                // A failure leaves the match false and is also cached, so a throwing object is
                // tried only once.
                if (s_errors++ < 5) { TuneupsPlugin.Log?.LogWarning("seeitems objects: hover name of " + info.Prefab + ": " + e.Message); }
            }
            s_hover[view] = match;
            return match;
        }

        /// <summary>The container of a loaded chest/cart/ship/grave if it holds a matching item (by the item name or the prefab name), else null.
        /// The container is looked up once per object; its contents are read each time.</summary>
        private static Container Holds(ZNetView view)
        {
            // Returns the view's Container when it holds at least one matching item, else null.
            Container box;
            if (!s_boxes.TryGetValue(view, out box))
            {
                // Looks through children, inactive ones included, the same way Describe does; a
                // null result is cached too.
                box = view.GetComponentInChildren<Container>(true);
                s_boxes[view] = box;
            }
            // Contents are re-read on every call, so a chest that is emptied stops counting on the
            // next Refresh.
            Inventory inv = box != null ? box.GetInventory() : null;
            if (inv == null) { return null; }
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (HeldMatches(item)) { return box; }
            }
            return null;
        }

        /// <summary>
        /// Tests an item by its drop prefab's name and its shown name, keyed by its kind's shared
        /// data.
        /// </summary>
        private static bool HeldMatches(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData shared = item != null ? item.m_shared : null;
            if (shared == null) { return false; }
            bool cached;
            // The first item seen of a kind decides the cached result for every later item of that
            // kind, until Forget.
            if (s_heldMatch.TryGetValue(shared, out cached)) { return cached; }
            cached = SeeCreatures.NameMatches(s_names, SeeCreatures.Norm(item.m_dropPrefab != null ? item.m_dropPrefab.name : ""), SeeCreatures.Norm(SeeCreatures.Shown(shared.m_name)), "");
            s_heldMatch[shared] = cached;
            return cached;
        }

        /// <summary>What a chest holds of the matching items, now, summed by name, else null.</summary>
        internal static string HeldOf(Hit h)
        {
            // Sums the matching stacks by shown name, in the order each name first appears; each
            // stack counts as at least 1. For example, stacks of 20 and 10 Iron give "30 Iron".
            // Returns null when nothing matches now.
            Inventory inv = h.Box != null ? h.Box.GetInventory() : null;
            if (inv == null) { return null; }
            s_held.Clear();
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (!HeldMatches(item)) { continue; }
                string name = SeeCreatures.StripTags(SeeCreatures.Shown(item.m_shared.m_name));
                int existing = -1;
                // A linear search, which suits the handful of distinct names a chest holds.
                for (int i = 0; i < s_held.Count; i++) { if (s_held[i].Key == name) { existing = i; break; } }
                if (existing < 0) { s_held.Add(new KeyValuePair<string, int>(name, Math.Max(1, item.m_stack))); }
                else { s_held[existing] = new KeyValuePair<string, int>(name, s_held[existing].Value + Math.Max(1, item.m_stack)); }
            }
            return s_held.Count > 0 ? HeldText(s_held) : null;
        }

        /// <summary>
        /// A scratch list reused by every HeldOf call. HeldText builds its string before any later
        /// call clears it.
        /// </summary>
        private static readonly List<KeyValuePair<string, int>> s_held = new List<KeyValuePair<string, int>>();

        /// <summary>The label for a hit: what its chest holds ("Chest: 30 Iron  25 m"), else the object's own ("Chest ×2 (not loaded)  25 m").</summary>
        internal static string Label(Hit h, float metres)
        {
            // Storage whose matching items are gone by the time of labelling falls back to the
            // plain object label.
            string held = h.Box != null ? HeldOf(h) : null;
            if (held == null) { return LabelText(h.Info.Shown, h.Stack, h.View != null, metres); }
            return HoldsLabel(h.Info.Shown, held, metres);
        }

        /// <summary>
        /// Refresh compares this with s_lastCount to decide when to log a change.
        /// </summary>
        internal static int Total { get { return LoadedObjects + UnloadedObjects + Holding + UnloadedItems; } }

        internal static string Counts()
        {
            // The object count combines loaded and saved ones. The loose-pile part appears only
            // when it is above 0.
            return (LoadedObjects + UnloadedObjects) + " objects (" + LoadedObjects + " loaded, " + UnloadedObjects + " not loaded), " + Holding + " chests holding it" + (UnloadedItems > 0 ? ", " + UnloadedItems + " loose piles not loaded" : "");
        }

        /// <summary>The matching objects found, with the most common names and how many of each.</summary>
        internal static string ObjectsPart()
        {
            // The total comes from the counts, while the names come from the merged tallies, which
            // are frozen once LogSearch turns tallying off.
            int total = LoadedObjects + UnloadedObjects;
            if (total == 0) { return "no objects"; }
            Dictionary<string, int> all = new Dictionary<string, int>(s_tallyLoaded);
            foreach (KeyValuePair<string, int> kv in s_tallyUnloaded)
            {
                int n;
                all.TryGetValue(kv.Key, out n);
                all[kv.Key] = n + kv.Value;
            }
            List<KeyValuePair<string, int>> rows = new List<KeyValuePair<string, int>>(all);
            // Sorted by count, highest first. List.Sort is not stable, so ties can appear in any
            // order.
            rows.Sort((a, b) => b.Value.CompareTo(a.Value));
            List<string> parts = new List<string>();
            // Up to 8 names are listed, with "..." added when there are more.
            for (int i = 0; i < rows.Count && i < 8; i++) { parts.Add(rows[i].Key + " " + rows[i].Value); }
            if (rows.Count > 8) { parts.Add("..."); }
            return total + " objects (" + LoadedObjects + " loaded, " + UnloadedObjects + " not loaded)" + (parts.Count > 0 ? ": " + string.Join(", ", parts.ToArray()) : "");
        }

        /// <summary>How many chests hold it and what the nearest of them hold.</summary>
        internal static string HoldsPart()
        {
            // Holding counts every holder in range, but only holders that made it into the nearest
            // Most hits can be listed.
            if (Holding == 0) { return "no chest holding it"; }
            List<string> parts = new List<string>();
            foreach (Hit h in Hits)
            {
                if (h.Box == null) { continue; }
                // The four nearest holders are listed; a fifth adds "..." and stops.
                if (parts.Count == 4) { parts.Add("..."); break; }
                parts.Add(h.Info.Shown + ": " + HeldOf(h));
            }
            return Holding + " chest" + (Holding == 1 ? "" : "s") + " holding it" + (parts.Count > 0 ? " (nearest: " + string.Join("; ", parts.ToArray()) + ")" : "");
        }

        /// <summary>
        /// Describes one hit for a chat line: name, contents or stack, loaded state, distance,
        /// compass direction and height.
        /// </summary>
        internal static string Nearest(Hit h, Vector3 me)
        {
            float height = h.At.y - me.y;
            string held = h.Box != null ? HeldOf(h) : null;
            string name = held != null ? h.Info.Shown + ": " + held : h.Info.Shown + (h.Stack > 1 ? " ×" + h.Stack : "");
            // Height is mentioned only from 3 m up. For example, a hit 10 m lower than me is
            // reported as that distance "below".
            return name + (h.View == null ? " (not loaded)" : "") + ", " + DevCommands.Metres(Vector3.Distance(me, h.At)) + " " + SeeCreatures.Compass(me, h.At) + (Math.Abs(height) >= 3f ? ", " + DevCommands.Metres(Math.Abs(height)) + (height < 0f ? " below" : " above") : "");
        }

        /// <summary>
        /// Tells the player how far the search reached, depending on whether this game is the host.
        /// </summary>
        internal static string Scope()
        {
            return s_host ? "loaded around you, and as the host the world's saved objects too" : "only what your game has loaded around you: you joined another player's world, and the host's game finds the rest";
        }

        internal static void LogSearch(string line)
        {
            // Ends tallying for this search, so the reported tallies stay as they were.
            s_tally = false;
            if (s_logs++ >= 60) { return; }
            string nearest = "";
            foreach (Hit h in Hits)
            {
                // Hits is nearest-first, so the first one without a view is the nearest saved-only
                // object.
                if (h.View == null) { nearest = "; nearest not loaded: " + h.Info.Prefab + " at " + DevCommands.Where(h.At) + " " + DevCommands.Metres(Mathf.Sqrt(h.D2)) + " away"; break; }
            }
            TuneupsPlugin.Log?.LogInfo("seeitems objects: asked '" + line + "' within " + DevCommands.Metres(s_radius) + " (" +
                (s_host ? "host: loaded and saved objects" : "client: loaded objects only") + "): " + s_hashes.Count + " kinds of object match the name; loose piles not loaded " + UnloadedItems + "; loaded objects " + LoadedObjects + " (containers " + LoadedByKind[1] + ", pickables " + LoadedByKind[2] + ", other " + LoadedByKind[0] + "); not loaded " + UnloadedObjects + " (containers " + UnloadedByKind[1] + ", pickables " + UnloadedByKind[2] + ", other " + UnloadedByKind[0] + "); chests holding it " + Holding + (s_host ? "; " + s_sweepZdos + " saved objects looked at in " + s_sectors.Count + " zones" : "") + nearest + ".");
        }

        /// <summary>
        /// Drops messages once the shared cap of 60 is reached.
        /// </summary>
        private static void Log(string text) { if (s_logs++ < 60) { TuneupsPlugin.Log?.LogInfo("seeitems objects: " + text); } }

        // ---- the nearest shown on screen (the orb and its name) ----

        private static readonly Dictionary<ZNetView, SeeCreatures.Marker> s_onViews = new Dictionary<ZNetView, SeeCreatures.Marker>();
        /// <summary>
        /// Markers for hits known only from saved data, keyed by ZDO; those from loaded objects are
        /// keyed by their view.
        /// </summary>
        private static readonly Dictionary<ZDO, SeeCreatures.Marker> s_onZdos = new Dictionary<ZDO, SeeCreatures.Marker>();
        /// <summary>
        /// Reused scratch lists of keys to remove after enumerating the marker maps.
        /// </summary>
        private static readonly List<ZNetView> s_goneViews = new List<ZNetView>();
        private static readonly List<ZDO> s_goneZdos = new List<ZDO>();

        /// <summary>How many object markers are up.</summary>
        internal static int Marked { get { return s_onViews.Count + s_onZdos.Count; } }

        /// <summary>
        /// Binds markers to the first take hits and recycles every marker not stamped with this
        /// call's stamp.
        /// </summary>
        internal static void Mark(int take, int stamp)
        {
            for (int i = 0; i < take && i < Hits.Count; i++)
            {
                Hit h = Hits[i];
                SeeCreatures.Marker m;
                if (h.View != null)
                {
                    if (!s_onViews.TryGetValue(h.View, out m))
                    {
                        m = SeeItems.TakeMarker();
                        // An exhausted pool stops binding, and the remaining hits stay unmarked.
                        if (m == null) { break; }
                        s_onViews[h.View] = m;
                    }
                    m.View = h.View;
                }
                else
                {
                    if (!s_onZdos.TryGetValue(h.Zdo, out m))
                    {
                        m = SeeItems.TakeMarker();
                        if (m == null) { break; }
                        s_onZdos[h.Zdo] = m;
                    }
                    // When an object loads, its hit moves to the view map and gets a new marker;
                    // the unstamped ZDO marker is recycled below.
                    m.View = null;
                }
                m.At = h.At;
                m.Stamp = stamp;
                string text = Label(h, Mathf.Sqrt(h.D2));
                // The label text is written only when it changed, and only if the marker has a
                // text component.
                if (m.Text != null && text != m.Shown) { m.Text.text = text; m.Shown = text; }
            }
            s_goneViews.Clear();
            // Markers whose objects left the top hits, or were never reached because the pool ran
            // out, keep an old stamp and are recycled.
            foreach (KeyValuePair<ZNetView, SeeCreatures.Marker> kv in s_onViews) { if (kv.Value.Stamp != stamp) { s_goneViews.Add(kv.Key); } }
            foreach (ZNetView v in s_goneViews) { SeeItems.Recycle(s_onViews[v]); s_onViews.Remove(v); }
            s_goneZdos.Clear();
            foreach (KeyValuePair<ZDO, SeeCreatures.Marker> kv in s_onZdos) { if (kv.Value.Stamp != stamp) { s_goneZdos.Add(kv.Key); } }
            foreach (ZDO z in s_goneZdos) { SeeItems.Recycle(s_onZdos[z]); s_onZdos.Remove(z); }
        }

        /// <summary>Gives the object markers' labels seeitems' new colour.</summary>
        internal static void Recolour(Color colour)
        {
            foreach (SeeCreatures.Marker m in s_onViews.Values) { if (m.Text != null) { m.Text.color = colour; } }
            foreach (SeeCreatures.Marker m in s_onZdos.Values) { if (m.Text != null) { m.Text.color = colour; } }
        }

        /// <summary>Keeps the markers riding with their objects (loaded objects move; the saved ones stay put).</summary>
        internal static void Follow()
        {
            // Loaded objects' markers follow their transforms, markers of destroyed views are
            // recycled, and saved-only markers stay at their stored position.
            if (s_onViews.Count == 0 && s_onZdos.Count == 0) { return; }
            Camera cam = Utils.GetMainCamera();
            s_goneViews.Clear();
            foreach (KeyValuePair<ZNetView, SeeCreatures.Marker> kv in s_onViews)
            {
                if (kv.Key == null) { s_goneViews.Add(kv.Key); continue; }
                Place(kv.Value, cam, kv.Key.transform.position);
            }
            foreach (ZNetView v in s_goneViews) { SeeItems.Recycle(s_onViews[v]); s_onViews.Remove(v); }
            foreach (KeyValuePair<ZDO, SeeCreatures.Marker> kv in s_onZdos) { Place(kv.Value, cam, kv.Value.At); }
        }

        /// <summary>Places one object marker above its object, its name just above the orb.</summary>
        internal static void Place(SeeCreatures.Marker m, Camera cam, Vector3 at)
        {
            // Without a camera, the label is hidden and the orb is left where it was.
            if (cam == null) { if (m.Label != null && m.Label.activeSelf) { m.Label.SetActive(false); } return; }
            Vector3 mid = at + Vector3.up * LiftObject;
            float dist = Vector3.Distance(cam.transform.position, mid);
            // The scale grows 0.02 per metre of distance, with a floor of 0.12 below 6 m. At 50 m,
            // for example, the scale is 1 and the orb sits 0.75 above the lifted point.
            float scale = Math.Max(0.12f, dist * 0.02f);
            Vector3 orbAt = mid + Vector3.up * (0.25f + scale * 0.5f);
            if (m.OrbT != null)
            {
                m.OrbT.position = orbAt;
                m.OrbT.rotation = cam.transform.rotation;
                m.OrbT.localScale = new Vector3(scale, scale, scale);
            }
            if (m.Label != null)
            {
                Vector3 screen = Utils.WorldToScreenPointScaled(cam, orbAt + Vector3.up * (scale * 0.55f));
                // A point behind the camera gives z ≤ 0, so the label is hidden rather than drawn
                // mirrored.
                bool show = screen.z > 0f;
                if (m.Label.activeSelf != show) { m.Label.SetActive(show); }
                if (show) { m.LabelT.position = screen; }
            }
        }

        /// <summary>
        /// Destroys the markers instead of returning them to the pool, then resets all search
        /// state.
        /// </summary>
        internal static void Clear()
        {
            foreach (SeeCreatures.Marker m in s_onViews.Values) { SeeCreatures.Destroy(m); }
            foreach (SeeCreatures.Marker m in s_onZdos.Values) { SeeCreatures.Destroy(m); }
            Forget();
        }

        /// <summary>
        /// Drops marker references without destroying or recycling them, and resets the search. The
        /// prefab table, the one-time warnings and the log caps are kept.
        /// </summary>
        internal static void Forget()
        {
            s_onViews.Clear();
            s_onZdos.Clear();
            s_active = false;
            s_names = new List<string>();
            s_hashes.Clear();
            s_boxHashes.Clear();
            s_hover.Clear();
            s_boxes.Clear();
            s_heldMatch.Clear();
            s_zdoNear.Clear();
            s_zdoNew.Clear();
            s_pubObjects = s_pubItems = 0;
            System.Array.Clear(s_pubByKind, 0, 4);
            s_tally = false;
            s_tallyLoaded.Clear();
            s_tallyUnloaded.Clear();
            s_sectors.Clear();
            s_sweeping = false;
            Hits.Clear();
            LoadedObjects = 0;
            UnloadedObjects = 0;
            Holding = 0;
            UnloadedItems = 0;
            s_lastCount = -1;
        }
    }
}
