using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Tuneups
{
    // Blacksmithing at the Frost Foundry
    //
    // BlacksmithingExpanded gives the bonus for your Blacksmithing and its Blacksmithing XP only to
    // items you craft or upgrade at a crafting station. The Frost Foundry is a cooking station, not
    // a crafting one: the Black Forge makes a Cast, the foundry hardens it into the item. So the
    // item you take out of the Frost Foundry comes out with no bonus and you get no XP for it.
    //
    // Patches (Harmony; all gone on Unpatch):
    // * CookingStation.OnInteract, prefix: your own character takes a done item out of a station
    //   whose output BlacksmithingExpanded gives a bonus to -> note what it is, where, and how
    //   many may come out (one more when the station can give a bonus yield), for ten minutes.
    // * Humanoid.Pickup, prefix/postfix: an item your own character picks up near such a station
    //   that matches a note -> once it is in your inventory, give it BlacksmithingExpanded's bonus
    //   for your Blacksmithing level at that moment and the item's quality, full durability, and
    //   its crafting XP (the same as at a forge), unless it already has the bonus.
    // * Player.OnSpawned, postfix: once, log the stations in this game this applies to.
    internal static partial class FoundryBlacksmithing
    {
        internal const string Key = "Blacksmithing at the Frost Foundry";

        internal const string Description = "Nord weapons, shields and the Deep North armor are not"
            + " finished at a crafting station: the Black Forge makes a Cast, and the Frost Foundry"
            + " hardens the Cast into the real item. BlacksmithingExpanded gives its bonus (from"
            + " your Blacksmithing level and the item's quality) and its Blacksmithing XP only to"
            + " items you craft or upgrade at a crafting station, and the Frost Foundry works like a"
            + " cooking station, so the finished item comes out with no bonus and you get no XP for"
            + " it (the Cast gets a bonus, but a Cast can't be used and its bonus is lost in the"
            + " foundry). With this on, the item you take out of the Frost Foundry gets"
            + " BlacksmithingExpanded's bonus and XP the moment you pick it up, the same as an item"
            + " you craft at a forge: the bonus for your Blacksmithing level at that moment and the"
            + " item's quality, full durability, and the XP for crafting it (more the first time"
            + " you make that item). The same goes for any other station that turns one item into a"
            + " weapon, shield or armor piece the way the Frost Foundry does (from other mods too);"
            + " food, and anything else BlacksmithingExpanded gives no bonus to, is left alone. Pick"
            + " the item up yourself near the foundry within 10 minutes (it pops out towards you and"
            + " is normally picked up at once); an item someone else picks up is theirs, without the"
            + " bonus. An item never gets the bonus twice: one that already has it is left as it is."
            + " Items you hardened before keep what they have: BlacksmithingExpanded gives no bonus"
            + " on an upgrade to an item that has none, at a forge or at the Forge of Potential"
            + " (Bonus on upgrade for items without it and Bonus for your items made without it give"
            + " it to them). The extra item chance of masterwork crafting doesn't count here (one"
            + " Cast gives one item). Only switches on with BlacksmithingExpanded 1.2.4's code (or"
            + " code exactly like it). Off: as BlacksmithingExpanded does it (no bonus or XP for"
            + " what comes out of the Frost Foundry). Can be turned on and off while you play. Each"
            + " player's own setting (for the items you take out).";

        internal const string Name = "Blacksmithing at the Frost Foundry";

        internal static string State = "off: not set up yet";

        internal static ConfigEntry<bool> Setting;

        internal static bool Active { get; private set; }

        internal static int Given;

        // What came out of a station and hasn't been picked up yet: one entry per take-out by your
        // character, with when, what the item is, the station it came from and where that was, and
        // how many items it may still give (Left) of how many it could give (Count).
        internal sealed class Taken
        {
            public string Prefab;
            public string Item;
            public string Station;
            public Vector3 Where;
            public float At;
            public int Left;
            public int Count;
        }

        // A take-out matched to the item being picked up (BeforePickup -> AfterPickup)
        sealed class Match
        {
            public Taken Taken;
            public ItemDrop.ItemData Item;
        }

        internal static readonly List<Taken> Pending = new List<Taken>();

        // How long after a take-out the item picked up still counts as what came out
        internal const float Window = 600f;

        // How far from the station the item picked up still counts as what it gave out
        internal const float Range = 15f;

        static bool s_patched;

        static bool s_listed; // the one-time line about the stations in this game (AfterSpawned)

        static bool s_started;

        static int s_takeLogs;

        static int s_logs;

        static int s_skipLogs;

        static int s_lostLogs;

        static int s_errors;

        // BlacksmithingExpanded's parts this uses (located when patching): its bonus for an item,
        // the player's Blacksmithing level, the crafting XP, its eligibility check, and the item
        // data it keeps per-item values in
        static MethodInfo s_apply;
        static MethodInfo s_level;
        static MethodInfo s_xp;
        static MethodInfo s_eligible;
        static MethodInfo s_dataOf;   // ItemExtensions.Data(item)
        /// <summary>
        /// The generic Get is closed over BlacksmithingItemData in FindBse, so this stays null
        /// until that succeeds.
        /// </summary>
        static MethodInfo s_get;      // ItemInfo.Get<T>() closed over BlacksmithingItemData
        static FieldInfo s_dataLevel;    // .level
        static FieldInfo s_maxDurability;

        // The game's parts this touches
        static MethodInfo s_haveDone;    // CookingStation.HaveDoneItem()              -> bool: something is done in a slot
        static MethodInfo s_isDone;      // CookingStation.IsItemDone(prefab)          -> bool
        static MethodInfo s_getSlot;     // CookingStation.GetSlot(int index, out string prefab, ...) -> bool
        static MethodInfo s_onInteract;  // CookingStation.OnInteract(Humanoid user) -> bool
        static MethodInfo s_pickup;      // Humanoid.Pickup(GameObject, bool animation, bool spin) -> bool

        static MethodInfo s_spawned;     // Player.OnSpawned(bool thisPlayer), when the local player appears in a world

        internal static ConfigEntry<bool> Bind(ConfigFile config)
        {
            Setting = config.Bind("8 - BlacksmithingExpanded", Key, true, Description);
            UpgradeBonus.Bind(config).SettingChanged += (s, e) => UpgradeBonus.Apply(UpgradeBonus.Setting.Value);
            CatchUp.Bind(config).SettingChanged += (s, e) => CatchUp.Apply(CatchUp.Setting.Value);
            return Setting;
        }

        // The in-game toggle, applied as soon as it is changed: patches on the first switch on,
        // stays off when it can't find what it needs. The first call also applies the other two blocks.
        internal static void Apply(bool on)
        {
            if (!s_started)
            {
                s_started = true;
                if (UpgradeBonus.Setting != null) { UpgradeBonus.Apply(UpgradeBonus.Setting.Value); }
                if (CatchUp.Setting != null) { CatchUp.Apply(CatchUp.Setting.Value); }
            }
            try
            {
                // Turning off only clears Active and the pending take-outs; the Harmony patches
                // stay in place and every patch checks Active first, so turning on again needs no
                // repatching.
                if (!on) { Active = false; State = "off: turned off in the settings"; Pending.Clear(); return; }
                if (!s_patched)
                {
                    string why;
                    // Both checks must pass before anything is patched: a failure here leaves the
                    // game and BlacksmithingExpanded untouched, and the next switch on tries again
                    // because s_patched stays false.
                    if (!Find(out why) || !NotHandled(out why)) { State = "off: " + why; FileLog.Setup(TuneupsPlugin.Log, "Blacksmithing at the Frost Foundry not used: " + why + "."); return; }
                    Harmony harmony = TuneupsPlugin.Harmony;
                    try
                    {
                        harmony.Patch(s_onInteract, prefix: new HarmonyMethod(AccessTools.Method(typeof(FoundryBlacksmithing), "BeforeTake")));
                        harmony.Patch(s_pickup, prefix: new HarmonyMethod(AccessTools.Method(typeof(FoundryBlacksmithing), "BeforePickup")),
                            postfix: new HarmonyMethod(AccessTools.Method(typeof(FoundryBlacksmithing), "AfterPickup")));
                        harmony.Patch(s_spawned, postfix: new HarmonyMethod(AccessTools.Method(typeof(FoundryBlacksmithing), "AfterSpawned")));
                    }
                    catch
                    {
                        // A patch that failed partway would leave some of the three patches
                        // active; Unpatch removes the ones already applied before the error goes
                        // on to the outer catch.
                        Unpatch();
                        throw;
                    }
                    s_patched = true;
                }
                Active = true;
                State = "on";
                FileLog.Setup(TuneupsPlugin.Log, "Blacksmithing at the Frost Foundry on: what you take out of the Frost Foundry (and any other station that turns one item into a weapon, shield or armor) gets BlacksmithingExpanded's bonus and XP when you pick it up, as if crafted at a forge.");
            }
            catch (Exception e)
            {
                Active = false;
                State = "off: an error (" + e.Message + ")";
                TuneupsPlugin.Log?.LogWarning("Blacksmithing at the Frost Foundry: " + e.Message + "; BlacksmithingExpanded works as it does on its own.");
            }
        }

        static void Unpatch()
        {
            foreach (KeyValuePair<MethodInfo, string> part in new[] { new KeyValuePair<MethodInfo, string>(s_onInteract, "BeforeTake"),
                new KeyValuePair<MethodInfo, string>(s_pickup, "BeforePickup"), new KeyValuePair<MethodInfo, string>(s_pickup, "AfterPickup"),
                new KeyValuePair<MethodInfo, string>(s_spawned, "AfterSpawned") })
            {
                // Each removal is tried on its own so that one that was never applied, or fails,
                // doesn't stop the rest from being removed.
                try { if (part.Key != null) { TuneupsPlugin.Harmony.Unpatch(part.Key, AccessTools.Method(typeof(FoundryBlacksmithing), part.Value)); } }
                catch { }
            }
        }

        // What a method's code calls, reads and writes, and the strings it loads ("call X",
        // "ldfld X", "stfld X", "ldstr X")
        internal static HashSet<string> Uses(MethodInfo m)
        {
            HashSet<string> found = new HashSet<string>();
            // This reads the method's IL as compiled, not as patched, so another mod's Harmony
            // patches don't change what is found here.
            foreach (CodeInstruction ci in PatchProcessor.GetOriginalInstructions(m))
            {
                if (ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt)
                {
                    MethodInfo called = ci.operand as MethodInfo;
                    // Only the method name is kept, with no type or signature, so "call Max"
                    // matches any Max, including Math.Max.
                    if (called != null) { found.Add("call " + called.Name); continue; }
                }
                if (ci.opcode == OpCodes.Ldfld || ci.opcode == OpCodes.Stfld)
                {
                    FieldInfo field = ci.operand as FieldInfo;
                    // The opcode name gives "ldfld" or "stfld", matching the strings passed to
                    // Missing.
                    if (field != null) { found.Add(ci.opcode.Name + " " + field.Name); continue; }
                }
                if (ci.opcode == OpCodes.Ldstr)
                {
                    string text = ci.operand as string;
                    if (text != null) { found.Add("ldstr " + text); }
                }
            }
            return found;
        }

        // The first of the needs the method's code doesn't have, or null
        static string Missing(MethodInfo m, params string[] needs)
        {
            HashSet<string> uses = Uses(m);
            foreach (string need in needs)
            {
                if (!uses.Contains(need)) { return need; }
            }
            return null;
        }

        public static bool Find(out string why)
        {
            // FindBse runs first; when it fails, why already holds its reason and FindStation is
            // never called.
            return FindBse(out why) && FindStation(out why);
        }

        // BlacksmithingExpanded's part: its bonus for an item, the player's Blacksmithing level,
        // the crafting XP, its eligibility check and the item data; also used by the other blocks
        internal static bool FindBse(out string why)
        {
            why = null;
            Type bse = BlacksmithingFix.BseType();
            if (bse == null) { why = "BlacksmithingExpanded isn't installed"; return false; }

            Type data = bse.GetNestedType("BlacksmithingItemData", BindingFlags.Public | BindingFlags.NonPublic);
            Type cache = bse.GetNestedType("ItemEligibilityCache", BindingFlags.Public | BindingFlags.NonPublic);
            Type crafting = bse.GetNestedType("Patch_Crafting", BindingFlags.Public | BindingFlags.NonPublic);

            MethodInfo apply = AccessTools.DeclaredMethod(bse, "ApplyCraftingBonuses",
                new[] { typeof(ItemDrop.ItemData), typeof(int) });
            MethodInfo level = AccessTools.DeclaredMethod(bse, "GetPlayerBlacksmithingLevel", new[] { typeof(Player) });
            MethodInfo xp = AccessTools.DeclaredMethod(bse, "HandleCraftingXP", new[] { typeof(Player), typeof(ItemDrop.ItemData) });
            MethodInfo eligible = cache == null ? null : AccessTools.DeclaredMethod(cache, "IsEligibleForBlacksmithingBonuses", new[] { typeof(ItemDrop.ItemData) });
            MethodInfo crafted = crafting == null ? null : AccessTools.DeclaredMethod(crafting, "Postfix");
            FieldInfo dataLevel = data == null ? null : AccessTools.DeclaredField(data, "level");
            FieldInfo dataMax = data == null ? null : AccessTools.DeclaredField(data, "maxDurability");
            Type extensions = bse.Assembly.GetType("ItemDataManager.ItemExtensions");
            Type itemInfo = bse.Assembly.GetType("ItemDataManager.ItemInfo");
            MethodInfo dataOf = extensions == null ? null : AccessTools.DeclaredMethod(extensions, "Data", new[] { typeof(ItemDrop.ItemData) });
            // Passing null for the parameter types takes Get by name alone; FindBse then requires
            // it to be a generic method definition before closing it over the data type.
            MethodInfo get = itemInfo == null ? null : AccessTools.DeclaredMethod(itemInfo, "Get", null);

            // The signatures are checked as well as the names, because the patches call these
            // through reflection with fixed argument lists and cast the results to void, int,
            // float and bool.
            if (data == null || apply == null || !apply.IsStatic || apply.ReturnType != typeof(void)
                || level == null || !level.IsStatic || level.ReturnType != typeof(int)
                || xp == null || !xp.IsStatic || xp.ReturnType != typeof(float)
                || eligible == null || !eligible.IsStatic || eligible.ReturnType != typeof(bool)
                || crafted == null || dataLevel == null || dataLevel.FieldType != typeof(int)
                || dataMax == null || dataMax.FieldType != typeof(float)
                || dataOf == null || get == null || !get.IsGenericMethodDefinition)
            { why = "BlacksmithingExpanded's code isn't the one this was made for"; return false; }

            // What its crafting postfix does to an item: gives the bonus and the XP by these method
            // names, of all it does
            string missing = Missing(crafted, "call GetPlayerBlacksmithingLevel", "call Max", "call ApplyCraftingBonuses",
                "call GetMaxDurability", "stfld m_durability", "call HandleCraftingXP");
            if (missing != null) { why = "BlacksmithingExpanded gives its crafting bonus in a way this wasn't made for (Patch_Crafting: " + missing + ")"; return false; }
            // ...and what that XP method checks before giving the crafter's Blacksmithing XP
            missing = Missing(xp, "call IsEligibleForBlacksmithingBonuses", "call GiveBlacksmithingXP");
            if (missing != null) { why = "BlacksmithingExpanded gives its crafting XP in a way this wasn't made for (HandleCraftingXP: " + missing + ")"; return false; }

            s_apply = apply; s_level = level; s_xp = xp; s_eligible = eligible; s_dataLevel = dataLevel; s_maxDurability = dataMax;
            // s_get is closed over BlacksmithingItemData here so DataOf can read an item's values
            // without knowing that type at compile time.
            s_dataOf = dataOf; s_get = get.MakeGenericMethod(data);
            return true;
        }

        // The game's part: the cooking station's interaction, its done slots and how it gives out
        // items through its own RPC, Humanoid.Pickup, and Player.OnSpawned
        internal static bool FindStation(out string why)
        {
            why = null;
            Type game = typeof(CookingStation);
            MethodInfo onInteract = AccessTools.DeclaredMethod(game, "OnInteract", new[] { typeof(Humanoid) });
            MethodInfo remove = AccessTools.DeclaredMethod(game, "RPC_RemoveDoneItem", new[] { typeof(long), typeof(Vector3), typeof(int) });
            MethodInfo spawn = AccessTools.DeclaredMethod(game, "SpawnItem", new[] { typeof(string), typeof(int), typeof(Vector3), typeof(bool) });
            MethodInfo haveDone = AccessTools.DeclaredMethod(game, "HaveDoneItem", new Type[0]);
            MethodInfo isDone = AccessTools.DeclaredMethod(game, "IsItemDone", new[] { typeof(string) });
            // GetSlot is looked up by name only; its shape is checked below by its parameters
            // (five, an int index, then a string by reference), which is how NextDone calls it.
            MethodInfo getSlot = AccessTools.DeclaredMethod(game, "GetSlot");
            MethodInfo pickup = AccessTools.DeclaredMethod(typeof(Humanoid), "Pickup", new[] { typeof(GameObject), typeof(bool), typeof(bool) });
            MethodInfo spawned = AccessTools.DeclaredMethod(typeof(Player), "OnSpawned", new[] { typeof(bool) });
            ParameterInfo[] gs = getSlot == null ? null : getSlot.GetParameters();

            if (onInteract == null || onInteract.ReturnType != typeof(bool) || remove == null || spawn == null
                || haveDone == null || haveDone.ReturnType != typeof(bool)
                || isDone == null || isDone.ReturnType != typeof(bool)
                || gs == null || gs.Length != 5 || gs[0].ParameterType != typeof(int) || gs[1].ParameterType != typeof(string).MakeByRefType()
                || pickup == null || pickup.ReturnType != typeof(bool) || spawned == null)
            { why = "the game's Frost Foundry (its cooking station code) isn't what this was made for"; return false; }

            // What the patches read: what the game does for the stations we look at
            string missing = Missing(onInteract, "call HaveDoneItem", "ldstr RPC_RemoveDoneItem", "call InvokeRPC")
                ?? Missing(remove, "call GetSlot", "call IsItemDone", "call SpawnItem")
                ?? Missing(spawn, "call GetItemPrefab", "call OnCreateNew");
            if (missing != null) { why = "the game's Frost Foundry gives out its items in a way this wasn't made for (" + missing + ")"; return false; }
            // The pickup postfix checks the inventory for the same ItemData instance, so Pickup
            // must add the dropped object's own m_itemData.
            missing = Missing(pickup, "ldfld m_itemData", "call AddItem");
            if (missing != null) { why = "the game picks items up in a way this wasn't made for (" + missing + ")"; return false; }

            s_haveDone = haveDone; s_isDone = isDone; s_getSlot = getSlot;
            s_onInteract = onInteract; s_pickup = pickup; s_spawned = spawned;
            return true;
        }

        // True when no blacksmithing mod other than this one patches the station's interaction,
        // RPC_RemoveDoneItem or SpawnItem (then it handles these stations itself)
        static bool NotHandled(out string why)
        {
            why = null;
            foreach (MethodInfo m in new[] { s_onInteract,
                    AccessTools.DeclaredMethod(typeof(CookingStation), "RPC_RemoveDoneItem"),
                    AccessTools.DeclaredMethod(typeof(CookingStation), "SpawnItem") })
            {
                Patches pi = m == null ? null : Harmony.GetPatchInfo(m);
                if (pi == null) { continue; }
                foreach (string owner in pi.Owners)
                {
                    // Any other owner with "blacksmith" in its name is taken to handle these
                    // stations itself, so this stays off rather than give the bonus a second time.
                    if (owner != TuneupsPlugin.Guid && owner.IndexOf("blacksmith", StringComparison.OrdinalIgnoreCase) >= 0)
                    { why = "BlacksmithingExpanded handles these stations itself (" + owner + " patches " + m.Name + ")"; return false; }
                }
            }
            return true;
        }

        // The prefab an item/object is: its name without the "(Clone)" Unity adds to instances
        static string PrefabName(GameObject go)
        {
            if (go == null) { return ""; }
            string name = go.name ?? "";
            int at = name.IndexOf("(Clone)", StringComparison.Ordinal);
            // For example "SwordNord(Clone)" gives "SwordNord"; text after "(Clone)" is dropped
            // too.
            return (at < 0 ? name : name.Substring(0, at)).Trim();
        }

        // The item a station has done and gives out next: the prefab of the first slot whose item
        // is done, or null when nothing is done
        internal static string NextDone(CookingStation st)
        {
            if (st == null || st.m_slots == null) { return null; }
            for (int i = 0; i < st.m_slots.Length; i++)
            {
                // GetSlot's arguments are index, out prefab, then three other out values; args[1]
                // holds the prefab after the call.
                object[] args = { i, null, 0f, null, false };
                s_getSlot.Invoke(st, args);
                // An empty slot gives an empty or null prefab; both are skipped.
                string prefab = (args[1] as string) ?? "";
                if (prefab.Length > 0 && (bool)s_isDone.Invoke(st, new object[] { prefab })) { return prefab; }
            }
            return null;
        }

        // The item prefab's own item data (the prefab's ItemDrop); only read, never changed
        internal static ItemDrop.ItemData PrefabItem(string prefab)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            // This is the prefab's shared instance, so changing it would change every item made
            // from it.
            return drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? drop.m_itemData : null;
        }

        // True when BlacksmithingExpanded gives its bonus (and XP) to an item made at a crafting
        // station: the same answer its own cache gives (its rules: item kinds, YAML list)
        internal static bool Eligible(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && (bool)s_eligible.Invoke(null, new object[] { item });
        }

        // The item's BlacksmithingItemData (BlacksmithingExpanded's per-item values), or null
        internal static object DataOf(ItemDrop.ItemData item)
        {
            object data = s_dataOf.Invoke(null, new object[] { item });
            // The item data's Get takes a key string; the empty string is passed as the key for
            // the one entry.
            return data == null ? null : s_get.Invoke(data, new object[] { "" });
        }

        // What level the item has BlacksmithingExpanded's bonus for (its data's level), or 0 when it
        // has none
        internal static int ForgedAt(ItemDrop.ItemData item)
        {
            object data = DataOf(item);
            // 0 also stands for an item with data but no bonus, since only a bonus sets the level
            // above 0.
            return data == null ? 0 : (int)s_dataLevel.GetValue(data);
        }

        // Forget what has waited too long
        internal static void Forget(float now)
        {
            // Walks backwards so RemoveAt doesn't skip the entry after one that was removed.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                Taken t = Pending[i];
                // The same limit TakenFor uses, so an entry is forgotten only once no pickup could
                // match it any more.
                if (now - t.At <= Window) { continue; }
                Pending.RemoveAt(i);
                // Logging stops after ten lost take-outs, but removal goes on.
                if (s_lostLogs++ < 10)
                {
                    // One that gave some of what it could give just didn't give more: say that,
                    // not that the item was left lying
                    if (t.Left < t.Count)
                    {
                        TuneupsPlugin.Log?.LogInfo("Blacksmithing at the Frost Foundry: no further " + t.Item + " (" + t.Prefab + ") came out of the " + t.Station
                            + " (it can give " + t.Count + " at a time now and then, this time it gave " + (t.Count - t.Left) + "); nothing more to do.");
                    }
                    else
                    {
                        TuneupsPlugin.Log?.LogInfo("Blacksmithing at the Frost Foundry: the " + t.Item + " (" + t.Prefab + ") you took out of the " + t.Station
                            + " was not picked up by you within " + (Window / 60f).ToString("0", CultureInfo.InvariantCulture)
                            + " minutes; it stays without BlacksmithingExpanded's bonus.");
                    }
                }
            }
        }

        // The pending take-out an item picked up could be: the same prefab, near where the station
        // gave it out, recent; or null
        internal static Taken TakenFor(string prefab, Vector3 at, float now)
        {
            foreach (Taken t in Pending)
            {
                // Squared distances avoid a square root: 15 m gives 225.
                if (t.Prefab == prefab && now - t.At <= Window && (at - t.Where).sqrMagnitude <= Range * Range) { return t; }
            }
            return null;
        }

        // Your character took this item(s) out of a station: hold it for the window
        internal static void Note(string prefab, string item, string station, Vector3 where, float now, int count)
        {
            Forget(now);
            // Count is at least 1, so a take-out always waits for one pickup even when the bonus
            // amount is 0 or negative.
            Pending.Add(new Taken { Prefab = prefab, Item = item, Station = station, Where = where, At = now, Left = Math.Max(1, count), Count = Math.Max(1, count) });
        }

        // One of the items of a take-out landed in your inventory: one fewer is left to come,
        // forget it once none is
        internal static void Use(Taken t)
        {
            if (t == null) { return; }
            // The entry stays while items of the same take-out can still come, for example the
            // extra from a bonus yield.
            if (--t.Left <= 0) { Pending.Remove(t); }
        }

        // === taking the item out of the foundry ========================================

        // Your own character uses a station that has a done item BlacksmithingExpanded gives a
        // bonus to: note what comes out, where, and how many (one more when the station can give
        // a bonus yield)
        static void BeforeTake(CookingStation __instance, Humanoid __0)
        {
            // Only the local player's own interactions are noted; another player's take-out is
            // handled in their own game, if at all.
            if (!Active || __instance == null || __0 == null || __0 != Player.m_localPlayer) { return; }
            try
            {
                // This is a prefix, so the slot is read before the game removes the done item.
                if (!(bool)s_haveDone.Invoke(__instance, null)) { return; }
                string prefab = NextDone(__instance);
                ItemDrop.ItemData item = prefab != null ? PrefabItem(prefab) : null;
                if (!Eligible(item)) { return; }
                // For example a station that can give a bonus yield with m_craftBonusAmount 1
                // gives a count of 2.
                int count = 1 + (__instance.m_canGiveBonusYield && InventoryGui.instance != null ? Math.Max(0, InventoryGui.instance.m_craftBonusAmount) : 0);
                string station = __instance.m_name + " (" + PrefabName(__instance.gameObject) + ")";
                Note(prefab, item.m_shared.m_name, station, __instance.transform.position, Time.time, count);
                if (s_takeLogs++ < 20)
                {
                    TuneupsPlugin.Log?.LogInfo("Blacksmithing at the Frost Foundry: you took " + item.m_shared.m_name + " (" + prefab + ") out of the " + station + "; it gets BlacksmithingExpanded's bonus and XP when you pick it up.");
                }
            }
            catch (Exception e) { Failed(e); }
        }

        // Your own character picks an item up: is it one that came out of a station?
        static void BeforePickup(Humanoid __instance, GameObject __0, ref object __state)
        {
            __state = null;
            // Pending.Count is checked first so ordinary pickups do no work once nothing is
            // waiting.
            if (!Active || Pending.Count == 0 || __instance == null || __0 == null || __instance != Player.m_localPlayer) { return; }
            try
            {
                float now = Time.time;
                Forget(now);
                ItemDrop drop = __0.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null) { return; }
                // m_dropPrefab names the prefab directly; without it the object's name with
                // "(Clone)" removed is used.
                Taken t = TakenFor(drop.m_itemData.m_dropPrefab != null ? drop.m_itemData.m_dropPrefab.name : PrefabName(__0), __0.transform.position, now);
                // The ItemData is kept in __state so the postfix can check that this exact
                // instance reached the inventory.
                if (t != null) { __state = new Match { Taken = t, Item = drop.m_itemData }; }
            }
            catch (Exception e) { Failed(e); }
        }

        // ...and once it is in your inventory, give it the bonus and XP
        static void AfterPickup(Humanoid __instance, bool __result, object __state)
        {
            Match match = __state as Match;
            // A failed pickup leaves the take-out pending, so a later pickup of the same item can
            // still match.
            if (match == null || !__result || !Active) { return; }
            try
            {
                Player me = __instance as Player;
                // A pickup that merged into a stack or left the item on the ground doesn't count
                // and uses up nothing.
                if (me == null || me != Player.m_localPlayer || !me.GetInventory().ContainsItem(match.Item)) { return; }
                // The take-out is used up before Give so that an error while giving the bonus
                // still doesn't let the same take-out match a second item.
                Use(match.Taken);
                Give(me, match.Item, match.Taken.Station);
            }
            catch (Exception e) { Failed(e); }
        }

        // BlacksmithingExpanded's bonus for your level now and the item's quality, full durability
        // and the crafting XP, as at a forge; an item that already has the bonus is left as it is.
        // True when the item has the bonus afterwards.
        internal static bool Give(Player me, ItemDrop.ItemData item, string station)
        {
            int had = ForgedAt(item);
            // Checking first keeps the bonus and the XP from being given twice, for example when
            // BlacksmithingExpanded already gave it.
            if (had > 0)
            {
                if (s_skipLogs++ < 10)
                {
                    TuneupsPlugin.Log?.LogInfo("Blacksmithing at the Frost Foundry: " + item.m_shared.m_name + " from the " + station + " already has BlacksmithingExpanded's bonus (forged at Blacksmithing " + had + "); left as it is.");
                }
                return false;
            }
            int level = (int)s_level.Invoke(null, new object[] { me });
            // The level is raised to at least 1, as in the crafting postfix ("call Max" in the
            // checks).
            s_apply.Invoke(null, new object[] { item, Math.Max(level, 1) });
            object data = DataOf(item);
            // Durability is only set to the new maximum when the bonus recorded a maximum
            // durability above zero.
            if (data != null && (float)s_maxDurability.GetValue(data) > 0f) { item.m_durability = item.GetMaxDurability(); }
            // Called even when no bonus was given; HandleCraftingXP checks eligibility itself.
            float xp = (float)s_xp.Invoke(null, new object[] { me, item });
            int got = data != null ? (int)s_dataLevel.GetValue(data) : 0;
            if (got > 0) { Given++; }
            if (s_logs++ < 30)
            {
                TuneupsPlugin.Log?.LogInfo("Blacksmithing at the Frost Foundry: " + item.m_shared.m_name + " (quality " + item.m_quality + ") from the " + station + " "
                    + (got > 0 ? "got BlacksmithingExpanded's bonus at Blacksmithing " + got : "got no bonus from BlacksmithingExpanded (its own item rules), your level " + level)
                    + ", durability " + Durability(item) + ", crafting XP " + xp.ToString("0.##", CultureInfo.InvariantCulture) + ".");
            }
            return got > 0;
        }

        // The local player appeared in a world: once, say which stations this applies to
        static void AfterSpawned(Player __instance)
        {
            if (!Active || s_listed || __instance == null || __instance != Player.m_localPlayer) { return; }
            // Set before the try, so the listing is attempted once even when it throws.
            s_listed = true;
            try
            {
                List<string> stations = Stations(ZNetScene.instance != null ? ZNetScene.instance.m_prefabs : null);
                TuneupsPlugin.Log?.LogInfo(stations.Count > 0
                    ? "Blacksmithing at the Frost Foundry: BlacksmithingExpanded's bonus and XP now also come from " + string.Join("; ", stations.ToArray()) + "."
                    : "Blacksmithing at the Frost Foundry: no station in this game turns one item into a weapon, shield or armor piece the way the Frost Foundry does; nothing changes.");
            }
            catch (Exception e) { Failed(e); }
        }

        // The cooking stations among the prefabs that turn an item into one BlacksmithingExpanded
        // gives a bonus to, each with (up to four of) those items
        internal static List<string> Stations(IEnumerable<GameObject> prefabs)
        {
            List<string> found = new List<string>();
            if (prefabs == null) { return found; }
            foreach (GameObject go in prefabs)
            {
                if (go == null) { continue; }
                CookingStation st = go.GetComponent<CookingStation>();
                // Inactive children count too (true), so stations built from nested objects are
                // found.
                if (st == null) { st = go.GetComponentInChildren<CookingStation>(true); }
                if (st == null || st.m_conversion == null) { continue; }
                List<string> items = new List<string>();
                int all = 0;
                foreach (CookingStation.ItemConversion conv in st.m_conversion)
                {
                    if (conv == null || conv.m_to == null) { continue; }
                    all++;
                    if (Eligible(conv.m_to.m_itemData)) { items.Add(conv.m_to.m_itemData.m_shared.m_name); }
                }
                if (items.Count == 0) { continue; }
                // For example 6 eligible items of 9 list four names and then "and 2 more".
                found.Add(st.m_name + " (" + go.name + ": " + items.Count + " of its " + all + " items, " + string.Join(", ", items.Take(4).ToArray())
                    + (items.Count > 4 ? " and " + (items.Count - 4) + " more" : "") + ")");
            }
            return found;
        }

        static void Failed(Exception e)
        {
            // The inner exception is shown because reflection calls wrap errors in
            // TargetInvocationException.
            if (s_errors++ < 3) { TuneupsPlugin.Log?.LogWarning("Blacksmithing at the Frost Foundry: " + (e.InnerException ?? e).Message + "; that item stays as the game made it."); }
        }

        static ConfigEntry<T> BseSetting<T>(Type bse, string field)
        {
            FieldInfo f = AccessTools.DeclaredField(bse, field);
            // Only a static field of exactly ConfigEntry<T> is taken; anything else gives null.
            try { return f != null && f.IsStatic && f.FieldType == typeof(ConfigEntry<T>) ? f.GetValue(null) as ConfigEntry<T> : null; }
            catch { return null; }
        }

        // "durability/maximum" for the log lines
        static string Durability(ItemDrop.ItemData item)
        {
            return item.m_durability.ToString("0", CultureInfo.InvariantCulture) + "/" + item.GetMaxDurability().ToString("0", CultureInfo.InvariantCulture);
        }
    }
}
