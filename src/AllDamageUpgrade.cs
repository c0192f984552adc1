using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Tuneups
{
    // BlacksmithingExpanded gives a weapon's whole upgrade bonus to ONE of its damage types, picked at random as
    // the weapon is worked on. This gives the bonus to every damage type the weapon has, after BlacksmithingExpanded
    // has applied its stored stats. Nothing BlacksmithingExpanded saves with the weapon is changed, so turning
    // this off puts the old bonus back.
    internal static class AllDamageUpgrade
    {
        /// <summary>
        /// Used both as the config key and as the default label that Refresh prints and compares
        /// against LevelName.
        /// </summary>
        internal const string Key = "Upgrade every damage type";
        internal const string Description =
            "BlacksmithingExpanded gives a weapon's whole upgrade bonus (from your Blacksmithing level and the " +
            "weapon's quality) to ONE of its damage types, picked at random each time you craft or upgrade it. " +
            "This gives the bonus to EVERY damage type the weapon has (how much each gets: " +
            ModeKey + "). Its elements count when BlacksmithingExpanded's Boost elemental weapons is on. Weapons " +
            "you upgraded before get it too, as soon as they load: nothing BlacksmithingExpanded saves with the " +
            "weapon is changed, so turning this off puts the old bonus back. The extra element at Blacksmithing " +
            "level 75 is left as it is. Only switches on with BlacksmithingExpanded 1.2.4's code (or code " +
            "exactly like it). Off: as BlacksmithingExpanded does it. Can be turned on and off while you play. " +
            "Each player's own setting (for the weapons your game loads: yours, and those in chests and on the " +
            "ground near you).";

        /// <summary>
        /// Counts every time SpreadBonus wrote spread damage onto an item; only incremented here,
        /// never reset.
        /// </summary>
        internal static int Spread;

        // BlacksmithingExpanded's item data fields, by the damage type each one raises (in the order Values uses).
        internal static readonly string[] Fields =
            { "damageBlunt", "damageSlash", "damagePierce", "damageFire", "damageFrost", "damageLightning",
              "damagePoison", "damageSpirit" };
        /// <summary>
        /// Index-aligned with Fields, Values and With: indexes 0 to 2 are the physical types and 3
        /// to 7 the elements. Every `i &lt; 3` test in this class relies on this order.
        /// </summary>
        internal static readonly string[] Types = { "blunt", "slash", "pierce", "fire", "frost", "lightning", "poison", "spirit" };

        /// <summary>
        /// Set once both appliers carry the postfixes and never cleared. Switching off does not
        /// unpatch; the postfixes check Active and LevelActive at run time instead.
        /// </summary>
        private static bool s_patched;
        /// <summary>
        /// Status text: "on", or "off: " followed by the reason the last Apply gave.
        /// </summary>
        internal static string State = "off: not set up yet";
        /// <summary>
        /// Caps the detailed spread log at twelve lines per session.
        /// </summary>
        private static int s_logs;
        /// <summary>
        /// Counts spread failures; only the first three are logged, but the counter keeps rising.
        /// </summary>
        private static int s_errors;

        /// <summary>
        /// The BlacksmithingItemData type; FindLevel and Infusion.Find look further fields up on
        /// it.
        /// </summary>
        private static Type s_dataType;
        /// <summary>
        /// One float field per damage type, in Fields order, so s_fields[i] pairs with Values()[i].
        /// </summary>
        private static FieldInfo[] s_fields;
        private static FieldInfo s_level;
        /// <summary>
        /// The damages field of BlacksmithingExpanded's base-stat record; SpreadBonus uses it as
        /// the unbonused damage.
        /// </summary>
        private static FieldInfo s_damages;
        /// <summary>
        /// The base-stat record's isCached flag; SpreadBonus and Infuse do nothing while it is
        /// false.
        /// </summary>
        private static FieldInfo s_cached;
        private static MethodInfo s_baseStats;
        private static MethodInfo s_apply;
        private static MethodInfo s_applyThrown;
        /// <summary>
        /// Getter of the Item property declared on the data type's base class; it ties an item-data
        /// object back to its item.
        /// </summary>
        private static MethodInfo s_itemGetter;

        private static MethodInfo s_dataOf; // ItemDataManager.ItemExtensions.Data(ItemData)
        private static MethodInfo s_get;    // ItemDataManager.ItemInfo.Get<BlacksmithingItemData>
        private static ConfigEntry<bool> s_boost;    // cfg_BoostElementalWeapons
        private static ConfigEntry<bool> s_percent;  // cfg_UsePercentageDamageBonus

        /// <summary>
        /// Also embedded in Description, so the two settings' help texts point at each other.
        /// </summary>
        internal const string ModeKey = "Every damage type gets";
        internal const string ModeDescription =
            "With Upgrade every damage type on: how much of the upgrade bonus each damage type of a weapon " +
            "gets. WholeBonus: each one gets the whole bonus BlacksmithingExpanded works out, as if its " +
            "random pick had landed on it (Dyrnwyn: +54 slash AND +54 fire, where before one of them got +54). " +
            "SamePercentage: each gets the same percentage of its own damage (Dyrnwyn: +54 slash, +4 fire). " +
            "Changes the weapons you carry at once, others when they load. Each player's own setting.";
        internal enum EveryTypeGets { WholeBonus, SamePercentage }
        /// <summary>
        /// Stays null until BindMode runs; Whole then counts as WholeBonus.
        /// </summary>
        private static ConfigEntry<EveryTypeGets> s_mode;

        /// <summary>
        /// True only after PatchApply succeeded with the setting on; the postfixes and Share read
        /// it on every call.
        /// </summary>
        internal static bool Active { get; private set; }

        /// <summary>
        /// All settings of this class share the section "8 - BlacksmithingExpanded"; this one
        /// defaults to on.
        /// </summary>
        internal static ConfigEntry<bool> Bind(ConfigFile config)
        {
            return config.Bind("8 - BlacksmithingExpanded", Key, true, Description);
        }

        // How much of the bonus each damage type gets; read each time a bonus is handed out.
        internal static ConfigEntry<EveryTypeGets> BindMode(ConfigFile config)
        {
            return s_mode = config.Bind("8 - BlacksmithingExpanded", ModeKey,
                EveryTypeGets.WholeBonus, ModeDescription);
        }

        /// <summary>
        /// Read on every spread, so changing the mode takes effect the next time an item is
        /// written, without re-patching.
        /// </summary>
        private static bool Whole { get { return s_mode == null || s_mode.Value == EveryTypeGets.WholeBonus; } }

        // Switches Bonus follows your Blacksmithing level on or off; the hooks are patched once, the first time.
        internal static void ApplyLevel(bool on)
        {
            try
            {
                // Turning off only refreshes when the feature was on. Refresh re-runs
                // BlacksmithingExpanded's applier, and the postfix now sees LevelActive false and
                // leaves the stored bonus as it is.
                if (!on)
                {
                    bool was = LevelActive;
                    LevelActive = false;
                    LevelState = "off: turned off in the settings";
                    if (was) Refresh("turned off", LevelName);
                    return;
                }
                // FindLevel runs Find and then the level checks; PatchApply hooks the appliers
                // that both features share. On failure s_levelFound stays false, so a later
                // switch-on tries again.
                if (!s_levelFound)
                {
                    string why;
                    if (!FindLevel(out why) || !PatchApply(out why))
                    {
                        LevelState = "off: " + why;
                        FileLog.Setup(TuneupsPlugin.Log, "Bonus follows your Blacksmithing level not used: " + why + ".");
                        return;
                    }
                    s_levelFound = true;
                }
                // The load, level-up and inventory hooks are patched at most once. Each missing
                // game method is only logged, and the feature still works through the appliers'
                // postfixes.
                if (!s_hooksPatched)
                {
                    s_hooksPatched = true;
                    // Only the overload taking a ZPackage is hooked; AfterPlayerLoad then
                    // re-writes carried and queued items.
                    MethodInfo load = AccessTools.DeclaredMethod(typeof(Player), "Load", new[] { typeof(ZPackage) });
                    if (load != null)
                        TuneupsPlugin.Harmony.Patch(load, postfix: new HarmonyMethod(
                            AccessTools.Method(typeof(AllDamageUpgrade), "AfterPlayerLoad")));
                    else
                        FileLog.Setup(TuneupsPlugin.Log, "Bonus follows your Blacksmithing level: the game's character load not found; the items you carry get your level when they next load.");
                    MethodInfo up = AccessTools.DeclaredMethod(typeof(Player), "OnSkillLevelup");
                    if (up != null)
                        TuneupsPlugin.Harmony.Patch(up, postfix: new HarmonyMethod(
                            AccessTools.Method(typeof(AllDamageUpgrade), "AfterLevelup")));
                    else
                        FileLog.Setup(TuneupsPlugin.Log, "Bonus follows your Blacksmithing level: the game's level-up step not found; a new level counts when your items next load.");
                    // Counts the AddItem overloads actually hooked; zero only produces a log line.
                    int added = 0;
                    // Three AddItem signatures are tried: item only, item with a Vector2i, and
                    // item with three ints and a bool. Added() reads the slot only from the third.
                    foreach (Type[] args in new[] {
                        new[] { typeof(ItemDrop.ItemData) },
                        new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) },
                        new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) } })
                    {
                        MethodInfo m = AccessTools.DeclaredMethod(typeof(Inventory), "AddItem", args);
                        // Only bool-returning overloads are patched, because AfterAdd takes the
                        // result as bool __result.
                        if (m != null && m.ReturnType == typeof(bool))
                        {
                            TuneupsPlugin.Harmony.Patch(m, postfix: new HarmonyMethod(
                                AccessTools.Method(typeof(AllDamageUpgrade), "AfterAdd")));
                            added++;
                        }
                    }
                    if (added == 0)
                        FileLog.Setup(TuneupsPlugin.Log, "Bonus follows your Blacksmithing level: the game's inventory add not found; an item taken out of a chest gets your level when it next loads.");
                }
                // wasOn keeps a repeated switch-on, such as a settings reload, from rewriting the
                // inventory a second time.
                bool wasOn = LevelActive;
                LevelActive = true;
                LevelState = "on";
                // s_interval is set here, because FindLevel succeeded either in this call or in an
                // earlier one.
                int interval = s_interval.Value;
                FileLog.Setup(TuneupsPlugin.Log,
                    "Bonus follows your Blacksmithing level on: items you made or last upgraded yourself use your " +
                    "Blacksmithing level now when it is higher than the one they were made at (every " + interval +
                    " levels: " +
                    (s_percent != null && !s_percent.Value
                        ? "+" + s_flatPerTier.Value + " damage"
                        : "+" + F(s_pctPerTier.Value) + "% of the physical damage") +
                    ", +" + F(s_armorPerTier.Value) + " armor; BlacksmithingExpanded's damage bonus " +
                    (s_damageOn.Value ? "on" : "off") + ", armor bonus " + (s_armorOn.Value ? "on" : "off") + ").");
                // Only on the off-to-on change; carried items then take the current level at once.
                if (!wasOn) Refresh("turned on", LevelName);
            }
            catch (Exception e)
            {
                // The feature stays off after any exception, but s_levelFound and s_hooksPatched
                // keep whatever they had reached.
                LevelActive = false;
                LevelState = "off: an error (" + e.Message + ")";
                TuneupsPlugin.Log?.LogWarning("Bonus follows your Blacksmithing level: " + e.Message +
                    "; items keep the level they were made at.");
            }
        }

        internal static void Apply(bool on)
        {
            // The first call of Apply also starts the level feature and the infusion once, each
            // from its own setting. FollowLevel is false while BindLevel has not run, and the
            // infusion is skipped while its setting is unbound.
            if (!s_started)
            {
                s_started = true;
                ApplyLevel(FollowLevel);
                if (Infusion.Setting != null)
                {
                    Infusion.Apply(Infusion.Setting.Value);
                }
            }
            try
            {
                // Same pattern as ApplyLevel: leave the hooks in place, clear Active, and rewrite
                // carried weapons only if the feature had been on.
                if (!on)
                {
                    bool was = Active;
                    Active = false;
                    State = "off: turned off in the settings";
                    if (was) Refresh("turned off");
                    return;
                }
                string why;
                // A failed PatchApply leaves Active false and State carrying the reason; nothing
                // is patched in that case.
                if (!PatchApply(out why))
                {
                    State = "off: " + why;
                    FileLog.Setup(TuneupsPlugin.Log, "Upgrade every damage type not used: " + why + ".");
                    return;
                }
                bool wasOn = Active;
                Active = true;
                State = "on";
                FileLog.Setup(TuneupsPlugin.Log,
                    "Upgrade every damage type on: BlacksmithingExpanded's upgrade bonus goes to every damage " +
                    "type a weapon has (each gets: " +
                    (s_mode != null ? s_mode.Value.ToString() : "?") + "; percentage mode " +
                    (s_percent?.Value ?? false ? "on" : "off") + ", Boost elemental weapons " +
                    (s_boost?.Value ?? false ? "on" : "off") + ").");
                // Refresh with the default label Key covers only items with damage, since the
                // level flag is false unless LevelActive is on.
                if (!wasOn) Refresh("turned on");
            }
            catch (Exception e)
            {
                // Any exception leaves the feature off, so BlacksmithingExpanded's own bonus stays
                // on the items.
                Active = false;
                State = "off: an error (" + e.Message + ")";
                TuneupsPlugin.Log?.LogWarning("Upgrade every damage type: " + e.Message + "; " +
                    "BlacksmithingExpanded works as it does on its own.");
            }
        }

        // Finds and hooks BlacksmithingExpanded's code once (nothing is patched before this tuneup is switched on).
        private static bool PatchApply(out string why)
        {
            // Returns true without searching again once patched; why stays null then.
            why = null;
            if (s_patched) return true;
            if (!Find(out why)) return false;
            // Both postfixes serve both features, since AfterApply and AfterApplyThrown run for
            // Active or LevelActive. ApplyLevel calls this too.
            TuneupsPlugin.Harmony.Patch(s_apply,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(AllDamageUpgrade), "AfterApply")));
            TuneupsPlugin.Harmony.Patch(s_applyThrown,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(AllDamageUpgrade), "AfterApplyThrown")));
            s_patched = true;
            return true;
        }

        // Finds BlacksmithingExpanded's item data, its base stats and the two methods that apply a stored bonus,
        // and checks that both read every damage field and the base stats: if any of this is not as expected,
        // this declines rather than patching blind.
        internal static bool Find(out string why)
        {
            why = null;
            // A null result means BlacksmithingExpanded's main type could not be found, which is
            // reported as not installed.
            Type bse = BlacksmithingFix.BseType();
            if (bse == null) { why = "BlacksmithingExpanded isn't installed"; return false; }
            Type dataType = bse.GetNestedType("BlacksmithingItemData",
                BindingFlags.Public | BindingFlags.NonPublic);
            var statsType = bse.GetNestedType("ItemBaseStats", BindingFlags.Public | BindingFlags.NonPublic);
            if (dataType == null || statsType == null)
                { why = "BlacksmithingExpanded's item data isn't the one this was made for"; return false; }
            // All eight fields must exist as floats on the data type itself; the first one missing
            // names itself in the reason.
            var fs = new FieldInfo[Fields.Length];
            for (int i = 0; i < Fields.Length; i++)
            {
                fs[i] = AccessTools.DeclaredField(dataType, Fields[i]);
                if (fs[i] == null || fs[i].FieldType != typeof(float))
                    { why = "BlacksmithingExpanded's item data has no " + Fields[i]; return false; }
            }
            // level is the Blacksmithing level the item was forged at; BlacksmithingExpanded's
            // data has zero there when it never worked the item.
            var level = AccessTools.DeclaredField(dataType, "level");
            var damages = AccessTools.DeclaredField(statsType, "damages");
            var cached = AccessTools.DeclaredField(statsType, "isCached");
            // GetBaseStats must be static and return the base-stat record, because SpreadBonus and
            // Infuse invoke it with a null target.
            var baseStats = AccessTools.DeclaredMethod(bse, "GetBaseStats", new[] { typeof(ItemDrop.ItemData) });
            var apply = AccessTools.DeclaredMethod(dataType, "ApplyStoredStats", Type.EmptyTypes);
            // The static applier takes the item and its data explicitly, which is why
            // AfterApplyThrown reads both from __args.
            var thrown = AccessTools.DeclaredMethod(bse, "ApplyStoredBlacksmithingStats",
                new[] { typeof(ItemDrop.ItemData), dataType });
            // Item is looked up on the base class, where the data type inherits it from.
            var item = dataType.BaseType != null ? AccessTools.Property(dataType.BaseType, "Item") : null;
            if (level == null || level.FieldType != typeof(int)
                || damages == null || damages.FieldType != typeof(HitData.DamageTypes)
                || cached == null || cached.FieldType != typeof(bool)
                || baseStats == null || !baseStats.IsStatic || baseStats.ReturnType != statsType
                || apply == null || thrown == null || item == null || item.PropertyType != typeof(ItemDrop.ItemData))
                { why = "BlacksmithingExpanded's code isn't the one this was made for"; return false; }
            // Each applier must load every damage field of the data type with ldfld and call
            // GetBaseStats. That is the shape SpreadBonus repeats when it rebuilds damage as base
            // plus bonus.
            foreach (MethodInfo m in new[] { apply, thrown })
            {
                var reads = new HashSet<string>();
                bool calls = false;
                foreach (CodeInstruction instruction in PatchProcessor.GetOriginalInstructions(m))
                {
                    if (instruction.opcode == OpCodes.Ldfld && instruction.operand is FieldInfo f
                        && f.DeclaringType == dataType)
                        reads.Add(f.Name);
                    if (instruction.operand is MethodInfo call && call == baseStats) calls = true;
                }
                // The set records presence only, so a field read once or ten times counts the
                // same.
                if (!calls || !Fields.All(reads.Contains))
                    { why = "BlacksmithingExpanded applies the bonus in a way this wasn't made for (" + m.Name + ")"; return false; }
            }
            // Optional: without ItemDataManager's Data and Get, s_dataOf and s_get stay null,
            // Refresh and AfterAdd do nothing, and Infusion.Find declines.
            Type extClass = bse.Assembly.GetType("ItemDataManager.ItemExtensions");
            Type infoClass = bse.Assembly.GetType("ItemDataManager.ItemInfo");
            var data = extClass != null ? AccessTools.DeclaredMethod(extClass, "Data", new[] { typeof(ItemDrop.ItemData) }) : null;
            var get = infoClass != null ? AccessTools.DeclaredMethod(infoClass, "Get") : null;
            s_dataOf = data != null && get != null && get.IsGenericMethodDefinition ? data : null;
            // Get is closed over the data type, so invoking it on an item's info returns that
            // item's BlacksmithingItemData or null.
            s_get = s_dataOf != null ? get.MakeGenericMethod(dataType) : null;
            // Reading either setting may throw; both then become null, and SpreadBonus treats a
            // null setting as on.
            try
            {
                s_boost = AccessTools.Field(bse, "cfg_BoostElementalWeapons")?.GetValue(null) as ConfigEntry<bool>;
                s_percent = AccessTools.Field(bse, "cfg_UsePercentageDamageBonus")?.GetValue(null) as ConfigEntry<bool>;
            }
            catch { s_percent = null; s_boost = null; }
            // The handles are stored only after every check has passed, so a failed Find leaves
            // them as they were.
            s_dataType = dataType;
            s_fields = fs;
            s_level = level;
            s_damages = damages;
            s_cached = cached;
            s_baseStats = baseStats;
            s_apply = apply;
            s_applyThrown = thrown;
            // The getter is fetched even when non-public.
            s_itemGetter = item.GetGetMethod(true);
            if (s_boost == null || s_percent == null)
                FileLog.Setup(TuneupsPlugin.Log, "Upgrade every damage type: BlacksmithingExpanded's Boost elemental " +
                    "weapons / percentage settings not found; taken as on.");
            return true;
        }

        /// <summary>
        /// Adds the armor and level pieces on top of Find, which must run first because s_dataType
        /// comes from it.
        /// </summary>
        internal static bool FindLevel(out string why)
        {
            if (!Find(out why)) return false;
            Type bse = BlacksmithingFix.BseType();
            var statsType = bse.GetNestedType("ItemBaseStats", BindingFlags.Public | BindingFlags.NonPublic);
            FieldInfo armorBonus = AccessTools.DeclaredField(s_dataType, "armorBonus");
            FieldInfo baseArmor = AccessTools.DeclaredField(statsType, "armor");
            // Must be static and return int; LevelNow, AfterAdd and the player hooks invoke it
            // with a null target.
            MethodInfo playerLevel = AccessTools.DeclaredMethod(bse, "GetPlayerBlacksmithingLevel", new[] { typeof(Player) });
            MethodInfo ca = AccessTools.DeclaredMethod(bse, "ApplyCraftingBonuses",
                new[] { typeof(ItemDrop.ItemData), typeof(int) });
            MethodInfo ad = AccessTools.DeclaredMethod(bse, "ApplyDamageBonuses");
            if (armorBonus == null || armorBonus.FieldType != typeof(float) || baseArmor == null
                || baseArmor.FieldType != typeof(float) || playerLevel == null
                || !playerLevel.IsStatic || playerLevel.ReturnType != typeof(int) || ca == null || ad == null)
                { why = "BlacksmithingExpanded's level code isn't the one this was made for"; return false; }
            // ApplyCraftingBonuses and ApplyDamageBonuses must still read the settings the level part is worked
            // out from (tier interval, damage and armor per tier, armor cap).
            var calls = Uses(ca);
            var adCalls = Uses(ad);
            // These strings match the format Uses builds: the opcode name plus the field name for
            // ldsfld and stfld, "call " plus the method name, and "div" for any division.
            foreach (string need in new[] { "ldsfld cfg_StatTierInterval", "stfld level", "div",
                "ldsfld cfg_ArmorBonusPerTier", "ldsfld cfg_ArmorCap", "call ApplyDamageBonuses" })
                if (!calls.Contains(need))
                    { why = "BlacksmithingExpanded works the level part out in a way this wasn't made for (ApplyCraftingBonuses: " + need + ")"; return false; }
            foreach (string need in new[] { "ldsfld cfg_UsePercentageDamageBonus",
                "ldsfld cfg_DamagePercentageBonusPerTier", "ldsfld cfg_DamageBonusPerTier" })
                if (!adCalls.Contains(need))
                    { why = "BlacksmithingExpanded works the level part out in a way this wasn't made for (ApplyDamageBonuses: " + need + ")"; return false; }
            // Each setting must be a static field of exactly ConfigEntry of that type; Setting
            // returns null otherwise.
            var interval = Setting<int>(bse, "cfg_StatTierInterval");
            var pct = Setting<float>(bse, "cfg_DamagePercentageBonusPerTier");
            var flat = Setting<int>(bse, "cfg_DamageBonusPerTier");
            var apt = Setting<float>(bse, "cfg_ArmorBonusPerTier");
            var cap = Setting<float>(bse, "cfg_ArmorCap");
            var enDamage = Setting<bool>(bse, "cfg_EnableDamageBonus");
            var enArmor = Setting<bool>(bse, "cfg_EnableArmorBonus");
            // s_percent is required here and not in Find, because the level part cannot be
            // computed without knowing whether the bonus is flat or a percentage.
            if (interval == null || pct == null || flat == null || apt == null || cap == null
                || enDamage == null || enArmor == null || s_percent == null)
                { why = "BlacksmithingExpanded's level settings aren't set up"; return false; }
            // As in Find, nothing is stored until every check and setting has been found.
            s_armorBonus = armorBonus;
            s_baseArmor = baseArmor;
            s_playerLevel = playerLevel;
            s_interval = interval;
            s_pctPerTier = pct;
            s_flatPerTier = flat;
            s_armorPerTier = apt;
            s_armorCap = cap;
            s_damageOn = enDamage;
            s_armorOn = enArmor;
            return true;
        }

        /// <summary>
        /// Returns null for a missing field, an instance field, a field of another type, or a read
        /// that throws; callers treat null as "not set up".
        /// </summary>
        private static ConfigEntry<T> Setting<T>(Type bse, string field)
        {
            FieldInfo fi = AccessTools.DeclaredField(bse, field);
            try { return fi != null && fi.IsStatic && fi.FieldType == typeof(ConfigEntry<T>) ? fi.GetValue(null) as ConfigEntry<T> : null; }
            catch { return null; }
        }

        // The static fields a method reads, the fields it stores, the methods it calls, and whether it divides.
        private static HashSet<string> Uses(MethodInfo m)
        {
            var names = new HashSet<string>();
            foreach (CodeInstruction instruction in PatchProcessor.GetOriginalInstructions(m))
            {
                // Any Div counts, whatever it divides; it only shows that the tier is worked out
                // by division.
                if (instruction.opcode == OpCodes.Div) names.Add("div");
                else if (instruction.opcode == OpCodes.Ldsfld || instruction.opcode == OpCodes.Stfld)
                {
                    // The opcode's Name is the lowercase IL mnemonic, so entries read like "ldsfld
                    // cfg_ArmorCap" or "stfld level".
                    if (instruction.operand is FieldInfo fi) names.Add(instruction.opcode.Name + " " + fi.Name);
                }
                else if (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
                {
                    if (instruction.operand is MethodInfo mi) names.Add("call " + mi.Name);
                }
            }
            return names;
        }

        // Runs after BlacksmithingExpanded has applied the stored bonus: ApplyStoredStats's instance is the item
        // data itself, ApplyStoredBlacksmithingStats gets the item and its data as arguments.
        private static void AfterApply(object __instance)
        {
            // With both features off the postfix returns before any reflection call.
            if ((!Active && !LevelActive) || __instance == null) return;
            try
            {
                // The item comes from the data's own Item property; a null item or null m_shared
                // makes SpreadBonus return without change.
                SpreadBonus(s_itemGetter.Invoke(__instance, null) as ItemDrop.ItemData, __instance);
            }
            catch (Exception e) { Failed(e); }
        }

        /// <summary>
        /// Harmony passes the original arguments in order: the item first, then its data.
        /// </summary>
        private static void AfterApplyThrown(object[] __args)
        {
            // Fewer than two arguments cannot carry both the item and its data, so the postfix
            // does nothing then.
            if ((!Active && !LevelActive) || __args == null || __args.Length < 2) return;
            try { SpreadBonus(__args[0] as ItemDrop.ItemData, __args[1]); }
            catch (Exception e) { Failed(e); }
        }

        private static void Failed(Exception e)
        {
            // The counter is compared before it is incremented, so only the first three failures
            // are logged.
            if (s_errors++ < 3)
                TuneupsPlugin.Log?.LogWarning("Upgrade every damage type: " + e.Message +
                    "; this weapon keeps BlacksmithingExpanded's bonus.");
        }

        // Takes the bonus BlacksmithingExpanded stored for the item (raised to today's level when that is on) and
        // puts it on every damage type the weapon has, on top of the base stats.
        private static void SpreadBonus(ItemDrop.ItemData item, object data)
        {
            if (item == null || item.m_shared == null || data == null) return;
            // Boxed int from BlacksmithingExpanded's data, read through the handle found in
            // FindLevel and Find.
            int level = (int)s_level.GetValue(data);
            if (level <= 0) return;       // an item never worked on by BlacksmithingExpanded: nothing of BE's in it
            // The base stats give the item's damage without any bonus. Until isCached is true they
            // are not used, which keeps a bonus from being counted on top of itself.
            object stats = s_baseStats.Invoke(null, new object[] { item });
            if (stats == null || !(bool)s_cached.GetValue(stats)) return;
            // baseV[i] is the unbonused damage of type i, and stored[i] is the bonus
            // BlacksmithingExpanded saved for that type.
            var baseV = Values((HitData.DamageTypes)s_damages.GetValue(stats));
            var stored = new float[Fields.Length];
            for (int i = 0; i < Fields.Length; i++) stored[i] = (float)s_fields[i].GetValue(data);
            // A missing setting counts as on: elements share the bonus, and proportional shares
            // are taken from physical damage.
            bool elements = s_boost == null || s_boost.Value;
            bool percent = s_percent == null || s_percent.Value;
            float[] raised = null;
            string forgedAt = null;
            if (LevelActive)
            {
                // If raising fails, raised stays null and the stored bonus is used unchanged.
                try { raised = Raise(item, data, stats, baseV, stored, percent, out forgedAt); }
                catch (Exception e) { FailedLevel(e); }
            }
            // Every type that has damage gets the bonus: the whole of it, or a share in proportion to its own
            // damage (SamePercentage). Without Upgrade every damage type only a raised bonus is put back.
            float[] share = Active ? Share(baseV, raised ?? stored, elements, percent, Whole) : null;
            // share is null when Upgrade every damage type is off, or when Share found no bonus or
            // no damage to give it to. Only the raised bonus then goes back, on the type that
            // already had it.
            if (share == null)
            {
                // LevelOnly starts from the item's current values, so types it doesn't touch keep
                // whatever the applier wrote.
                float[] only = LevelOnly(baseV, stored, raised, Values(item.m_shared.m_damages));
                if (only == null) return;
                item.m_shared.m_damages = With(item.m_shared.m_damages, only);
                LogRaised(item, forgedAt, baseV, raised, stored, "on the type BlacksmithingExpanded picked");
                return;
            }
            HitData.DamageTypes damages = item.m_shared.m_damages;
            float[] d = Values(damages);
            // Types with no base damage keep their current value, including an extra element. Each
            // type with base damage is set to base plus share, replacing the single-type bonus the
            // applier added. With elements off an element's share is 0, so it drops back to its
            // base value.
            for (int i = 0; i < Fields.Length; i++) if (baseV[i] > 0f) d[i] = baseV[i] + share[i];
            item.m_shared.m_damages = With(damages, d);
            Spread++;
            // Detailed lines only for the first twelve spreads; Spread keeps counting after that.
            if (s_logs < 12)
            {
                s_logs++;
                var lost = new StringBuilder();
                var now = new StringBuilder();
                for (int i = 0; i < Fields.Length; i++)
                {
                    // lost lists only bonuses on types that have base damage, which are the ones
                    // this rewrite replaced.
                    if (stored[i] > 0f && baseV[i] > 0f)
                        lost.Append(lost.Length > 0 ? ", " : "").Append(Types[i]).Append(" +").Append(F(stored[i]));
                    if (baseV[i] > 0f)
                        now.Append(now.Length > 0 ? ", " : "").Append(Types[i]).Append(' ').Append(F(baseV[i])).Append(" +").Append(F(share[i]));
                }
                TuneupsPlugin.Log?.LogInfo("Upgrade every damage type (" + (Whole ? "whole bonus each" : "same percentage") + "): " +
                    item.m_shared.m_name + " (quality " + item.m_quality + ", forged at level " + s_level.GetValue(data) +
                    "): BlacksmithingExpanded gave " + (lost.Length > 0 ? lost.ToString() : "nothing") + "; now " +
                    (now.Length > 0 ? now.ToString() : null) + ".");
            }
            // When the level part was raised too, a second line records the raised spread, with
            // every type listed.
            if (raised != null)
                LogRaised(item, forgedAt, baseV, share, null, Whole
                    ? "every damage type gets the whole bonus" : "every damage type gets the same percentage");
        }

        private static void FailedLevel(Exception e)
        {
            // The inner exception is shown because failures inside reflection Invoke arrive
            // wrapped in a TargetInvocationException.
            if (s_levelErrors++ < 3)
                TuneupsPlugin.Log?.LogWarning("Bonus follows your Blacksmithing level: " +
                    (e.InnerException ?? e).Message + "; this item keeps the level it was made at.");
        }

        // The level this item is at now: your own Blacksmithing level when you made or last upgraded it,
        // otherwise the level it was made at.
        private static int LevelNow(ItemDrop.ItemData item, int forged, out string who)
        {
            Player p = Player.m_localPlayer;
            if (p == null) { who = NoPlayer; return forged; }
            long me = p.GetPlayerID();
            // Your level is only looked up when the item is yours. Otherwise 0 is passed, which
            // SmithLevel never reaches because the crafter test comes first.
            int myLevel = me != 0L && item.m_crafterID == me ? (int)s_playerLevel.Invoke(null, new object[] { p }) : 0;
            return SmithLevel(item.m_crafterID, item.m_crafterName, me, myLevel, forged, out who);
        }

        // The decision, apart from Unity: your own level when the item is yours and your level is higher, the
        // level the item was made at in every other case. `me` is the player's ID, 0 before there is a player.
        internal static int SmithLevel(long crafter, string crafterName, long me, int myLevel, int forged, out string who)
        {
            // Raise and AfterAdd compare the returned who with NoPlayer and NotYet, so those two
            // cases must return exactly these constants.
            if (me == 0L) { who = NoPlayer; return forged; }
            if (crafter != me) { who = "made or last upgraded by " + (string.IsNullOrEmpty(crafterName) ? "someone else" : crafterName); return forged; }
            if (myLevel <= 0) { who = NotYet; return forged; }
            // Example: forged 50, you are its crafter at level 40, so 50 is returned; at level 75
            // the next line returns 75. An equal level also keeps the forged one.
            if (myLevel <= forged) { who = "yours, your Blacksmithing " + myLevel + " is not higher"; return forged; }
            who = "yours, your Blacksmithing now " + myLevel;
            return myLevel;
        }

        // BlacksmithingExpanded's level part for an item at a level (flat per tier, or a percentage of the
        // physical damage per tier), and the extra going from one level to another (never negative).
        internal static float LevelPart(float phys, int level, int interval, bool percent, float pctPerTier, int flatPerTier)
        {
            // A zero or negative level or interval gives no level part.
            if (level <= 0 || interval <= 0) return 0f;
            // Integer division drops partial tiers: level 74 with interval 5 gives 14 tiers, level
            // 75 gives 15.
            int tiers = level / interval;
            if (!percent) return tiers * flatPerTier;            // ApplyDamageBonuses: d
            // Example: physical 90, level 75, interval 5, 1% per tier: 15 tiers, 90 × 0.15 = 13.5.
            // In flat mode with 2 per tier the same level gives 30.
            return phys * (tiers * pctPerTier / 100f);           // ApplyDamageBonuses: p / 100 * value
        }

        internal static float LevelExtra(float phys, int forged, int now, int interval, bool percent, float pctPerTier, int flatPerTier)
        {
            // A level that is not higher never adds anything.
            if (now <= forged) return 0f;
            // Example: physical 90, forged 50, now 75, interval 5, 1% per tier: 13.5 − 9 = 4.5
            // extra.
            float extra = LevelPart(phys, now, interval, percent, pctPerTier, flatPerTier)
                          - LevelPart(phys, forged, interval, percent, pctPerTier, flatPerTier);
            return extra > 0f ? extra : 0f;
        }

        // The stored bonus scaled up by the extra level part at today's level, spread over the types in
        // proportion to what each had. Null = nothing to raise.
        internal static float[] WithLevel(float[] baseV, float[] stored, int forged, int now,
                                          int interval, bool percent, float pctPerTier, int flatPerTier)
        {
            // bonus and phys count only types with base damage, the same selection Share and
            // LevelOnly use.
            float bonus = 0f;
            float phys = 0f;
            for (int i = 0; i < baseV.Length; i++)
                if (baseV[i] > 0f) { bonus += stored[i]; if (i < 3) phys += baseV[i]; }
            if (bonus <= 0f) return null;
            float extra = LevelExtra(phys, forged, now, interval, percent, pctPerTier, flatPerTier);
            if (extra <= 0f) return null;
            // The whole stored bonus is scaled, quality part included, so the level extra is
            // spread in the same proportions. Example: stored slash 54 and extra 4.5 give a scale
            // of 58.5 / 54, and raised slash is 58.5.
            float scale = (bonus + extra) / bonus;
            // Types without base damage keep their stored value through the clone.
            var o = (float[])stored.Clone();
            for (int i = 0; i < baseV.Length; i++) if (baseV[i] > 0f) o[i] = stored[i] * scale;
            return o;
        }

        // With Upgrade every damage type off: the raised bonus on the type BlacksmithingExpanded gave it to.
        // Null = nothing to do.
        internal static float[] LevelOnly(float[] baseV, float[] stored, float[] raised, float[] now)
        {
            // Without a raised bonus there is nothing to put back.
            if (raised == null) return null;
            var o = (float[])now.Clone();
            bool some = false;
            for (int i = 0; i < baseV.Length; i++)
                if (baseV[i] > 0f && stored[i] > 0f) { o[i] = baseV[i] + raised[i]; some = true; }
            return some ? o : null;
        }

        // What an item's armor becomes at today's level (flat armor per tier), capped as BlacksmithingExpanded
        // caps it but never below what it already had. NaN when there is nothing to raise.
        internal static float ArmorWithLevel(float baseArmor, float bonus, int forged, int now, int interval, float perTier, float cap)
        {
            // NaN means "leave the armor": no base armor, no stored armor bonus, no tier interval
            // or per-tier value, or a level that is not higher.
            if (baseArmor <= 0f || bonus <= 0f || interval <= 0 || perTier <= 0f || now <= forged) return float.NaN;
            // Only whole tiers gained count: forged 50 and now 75 with interval 5 give 15 − 10 = 5
            // tiers.
            int addedNow = now / interval - (forged > 0 ? forged / interval : 0);
            if (addedNow <= 0) return float.NaN;
            float had = baseArmor + bonus;
            // Example: base armor 20 and bonus 3 give had = 23. Five tiers at 0.5 give 25.5.
            float result = had + addedNow * perTier;
            // A cap lower than what the item had never lowers it: cap 24 gives 24, while cap 22
            // gives max(22, 23) = 23, which the next line turns into NaN.
            if (cap > 0f && result > cap) result = Math.Max(cap, had);
            return result > had ? result : float.NaN;
        }

        /// <summary>
        /// Works out the raised damage bonus, writes raised armor straight onto the item, and
        /// records the level written. Returns null when no damage is raised; why carries the text
        /// that LogRaised prints.
        /// </summary>
        private static float[] Raise(ItemDrop.ItemData item, object data, object stats,
                                     float[] baseV, float[] stored, bool percent, out string why)
        {
            int forged = (int)s_level.GetValue(data);
            string who;
            int now = LevelNow(item, forged, out who);
            int interval = s_interval.Value;
            string where = item.m_shared.m_name + " (quality " + item.m_quality + ", made at Blacksmithing " + forged + "; " + who + ")";
            // why starts as the item's description and is replaced with the full level-part text
            // only when damage is raised.
            why = where;
            // No character, or no known level yet: the item is queued for Replay and keeps its
            // forged level for now.
            if (who == NoPlayer || who == NotYet)
            {
                Wait(item, data);     // written again when your character has loaded
                // Adding NoPlayer to the seen set acts as a once-per-session flag for this
                // explanation.
                if (s_levelSeen.Add(NoPlayer))
                    FileLog.Info(TuneupsPlugin.Log,
                        "Bonus follows your Blacksmithing level: items that load before your character has loaded (main menu, loading screen: the chests and stands near you) keep the level they were made at until it has loaded; then they are written again with your level.");
                return null;
            }
            // the level this item was last written at
            s_written.GetValue(item, _ => new Written()).Level = now;
            bool raisedArmor = false;
            float baseArmor = (float)s_baseArmor.GetValue(stats);
            float bonus = (float)s_armorBonus.GetValue(data);
            // raisable means BlacksmithingExpanded gave this item something (armor, or damage on a
            // type it has), and only decides whether the "keeps its bonus" line is logged.
            bool raisable = bonus > 0f;
            for (int i = 0; i < baseV.Length; i++) if (baseV[i] > 0f && stored[i] > 0f) raisable = true;
            // Armor follows the level only while BlacksmithingExpanded's own armor bonus setting
            // is on.
            if (s_armorOn.Value)
            {
                float armor = ArmorWithLevel(baseArmor, bonus, forged, now, interval, s_armorPerTier.Value, s_armorCap.Value);
                if (!float.IsNaN(armor))
                {
                    // The result is the whole armor value (base, bonus and new tiers); the armor
                    // hook leaves it written this way.
                    item.m_shared.m_armor = armor;
                    raisedArmor = true;
                    // The key includes the tier, so each item is logged once per tier reached.
                    LogLevel(item.m_shared.m_name + "|armor|" + (now / interval), false,
                        "Bonus follows your Blacksmithing level: " + where + ": armor " + F(baseArmor) + " +" + F(bonus) +
                        " -> +" + F(armor - baseArmor) + " (level part +" + F(forged / interval * s_armorPerTier.Value) +
                        " -> +" + F(now / interval * s_armorPerTier.Value) +
                        (s_armorCap.Value > 0f ? ", armor cap " + F(s_armorCap.Value) : "") + ").");
                }
            }
            // Damage is raised only while BlacksmithingExpanded's own damage bonus setting is on.
            float[] raised = s_damageOn.Value
                ? WithLevel(baseV, stored, forged, now, interval, percent, s_pctPerTier.Value, s_flatPerTier.Value)
                : null;
            if (raised != null)
            {
                // The physical total and bonus sums are worked out again only for the log text.
                float phys = 0f, bon = 0f, newer = 0f;
                for (int i = 0; i < baseV.Length; i++)
                {
                    if (baseV[i] <= 0f) continue;
                    if (i < 3) phys += baseV[i];
                    bon += stored[i];
                    newer += raised[i];
                }
                why = where + ": level part +" + F(LevelPart(phys, forged, interval, percent, s_pctPerTier.Value, s_flatPerTier.Value))
                    + " -> +" + F(LevelPart(phys, now, interval, percent, s_pctPerTier.Value, s_flatPerTier.Value))
                    + " (every " + interval + " levels " + (percent ? F(s_pctPerTier.Value) + "% of physical " + F(phys) : "+" + s_flatPerTier.Value)
                    + "), bonus +" + F(bon) + " -> +" + F(newer);
            }
            else if (!raisedArmor && raisable)
                LogLevel(item.m_shared.m_name + "|keep|" + who, true,
                    "Bonus follows your Blacksmithing level: " + where + ": keeps BlacksmithingExpanded's bonus" +
                    (now > forged ? " (no new step: every " + interval + " levels)" : "") + ".");
            // Counts items where armor, damage or both were raised; Replay takes the difference to
            // report how many of its items rose.
            if (raisedArmor || raised != null) Raised++;
            return raised;
        }

        private static void LogRaised(ItemDrop.ItemData item, string why, float[] baseV, float[] bonus, float[] only, string how)
        {
            // only, when given, limits the line to types where it is positive (the LevelOnly
            // result); null lists every type with base damage and a bonus.
            var line = new StringBuilder();
            for (int i = 0; i < baseV.Length; i++)
                if (baseV[i] > 0f && bonus[i] > 0f && (only == null || only[i] > 0f))
                    line.Append(line.Length > 0 ? ", " : "").Append(Types[i]).Append(' ').Append(F(baseV[i])).Append(" +").Append(F(bonus[i]));
            LogLevel(item.m_shared.m_name + "|damage|" + why, false,
                "Bonus follows your Blacksmithing level: " + why + ", " + how +
                "; now " + (line.Length > 0 ? line.ToString() : null) + ".");
        }

        private static void LogLevel(string key, bool keep, string line)
        {
            // Unchanged items and raised items have separate caps of 20 and 40 lines, and each key
            // is logged once. Past the cap, keys are not even recorded.
            if ((keep ? s_keepLogs >= 20 : s_levelLogs >= 40) || !s_levelSeen.Add(key)) return;
            if (keep) s_keepLogs++; else s_levelLogs++;
            TuneupsPlugin.Log?.LogInfo(line);
        }

        private static void AfterPlayerLoad(Player __instance)
        {
            // Player.Load also runs for other players' characters; only the local one counts.
            if (!LevelActive || __instance == null || __instance != Player.m_localPlayer) return;
            try
            {
                // the items you carry are written again with your level, then the items that loaded before
                // the character (s_waiting) are.
                int level = (int)s_playerLevel.Invoke(null, new object[] { __instance });
                int interval = s_interval.Value;
                // Seeding the last tier stops AfterLevelup from refreshing again until the tier
                // really changes; an interval of zero or less gives -1.
                s_lastTier = interval > 0 ? level / interval : -1;
                // Refresh runs before Replay, so Replay can skip the carried items Refresh has
                // just written.
                Refresh("your character has loaded (Blacksmithing " + level + ")", "Bonus follows your Blacksmithing level");
                Replay("your character has loaded (Blacksmithing " + level + ")");
            }
            catch (Exception e) { FailedLevel(e); }
        }

        // An item that loads before your character (in chests and on stands near you) is kept here until the
        // character has loaded; a cap keeps the list from growing without end.
        internal static void Wait(ItemDrop.ItemData item, object data)
        {
            // The weak references let a queued item and its data still be collected. Items over
            // the cap are only counted in s_notKept, which Replay reports.
            if (item == null || data == null) return;
            if (s_waiting.Count >= MaxWaiting) { s_notKept++; return; }
            s_waiting.Add(new KeyValuePair<WeakReference, WeakReference>(
                new WeakReference(item), new WeakReference(data)));
        }

        internal static int Waiting { get { return s_waiting.Count; } }

        // Has BlacksmithingExpanded apply the item's stored stats again: through the item data when it belongs
        // to this item, otherwise through the static apply.
        private static void ReApply(ItemDrop.ItemData item, object data)
        {
            // Either path makes BlacksmithingExpanded rebuild the item from its stored stats, and
            // the postfixes then do the actual rewrite. The instance path is used only when the
            // data reports this very item.
            if (s_itemGetter != null && s_itemGetter.Invoke(data, null) == item)
                s_apply.Invoke(data, null);
            else
                s_applyThrown.Invoke(null, new object[] { item, data });
        }

        // Writes the items that loaded before your character again, except those you carry (written by Refresh).
        internal static int Replay(string why)
        {
            // Nothing queued and nothing dropped means nothing to do and no log line.
            if (s_waiting.Count == 0 && s_notKept == 0) return 0;
            // The list is copied and cleared before re-applying, so anything Wait adds during
            // these calls stays for a later Replay instead of changing the list being walked.
            var waiting = s_waiting.ToArray();
            s_waiting.Clear();
            int dropped = s_notKept;
            s_notKept = 0;
            Player p = Player.m_localPlayer;
            Inventory inv = p != null ? p.GetInventory() : null;
            var seen = new HashSet<ItemDrop.ItemData>();
            int logged = 0, carried = 0, gone = 0;
            // Raised is read before and after to report how many of these items were actually
            // raised.
            int before = Raised;
            foreach (var entry in waiting)
            {
                var item = entry.Key.Target as ItemDrop.ItemData;
                var data = entry.Value.Target;
                // Items that were collected, or whose shared data is gone, are counted as "no
                // longer there".
                if (item == null || data == null || item.m_shared == null) { gone++; continue; }
                // An item queued more than once is applied once.
                if (!seen.Add(item)) continue;
                if (inv != null && inv.ContainsItem(item)) { carried++; continue; }   // already written on the load
                try { ReApply(item, data); logged++; }
                catch (Exception e) { FailedLevel(e); }
            }
            Replayed += logged;
            TuneupsPlugin.Log?.LogInfo("Bonus follows your Blacksmithing level " + why + ": " + logged +
                (logged == 1 ? " item" : " items") + " that loaded before your character (in chests and on stands near you) written again, " + (Raised - before) + " of them raised" +
                (carried > 0 ? "; " + carried + " you carry (written above)" : "") +
                (gone > 0 ? "; " + gone + " no longer there" : "") +
                (dropped > 0 ? "; " + dropped + " more were not kept (over " + MaxWaiting + "), they get your level when they next load" : "") + ".");
            return logged;
        }

        // The item an AddItem call put into the inventory: the one at the given slot (same name) or the
        // argument itself. Null when it can't be told.
        internal static ItemDrop.ItemData Added(Inventory inv, object[] args)
        {
            // Returns null without input or without an item argument.
            if (inv == null || args == null || args.Length == 0) return null;
            var item = args[0] as ItemDrop.ItemData;
            if (item == null || item.m_shared == null) return null;
            // Only the overload with three ints has a slot. Its second and third arguments are
            // read as x and y, and the item there must have the same name, else null. The other
            // overloads fall back to whether the argument itself is in the inventory.
            if (args.Length >= 4 && args[2] is int x && args[3] is int y)
            {
                ItemDrop.ItemData at = inv.GetItemAt(x, y);
                return at != null && at.m_shared != null && at.m_shared.m_name == item.m_shared.m_name ? at : null;
            }
            return inv.ContainsItem(item) ? item : null;
        }

        private static void AfterAdd(Inventory __instance, object[] __args, bool __result)
        {
            // Only successful adds count.
            if (!LevelActive || !__result || __instance == null) return;
            Player p = Player.m_localPlayer;
            // Only the local player's own inventory; chests and other containers are ignored.
            if (p == null || __instance != p.GetInventory()) return;
            try
            {
                ItemDrop.ItemData item = Added(__instance, __args);
                if (item == null) return;
                long me = p.GetPlayerID();
                // only your own items get your level; they are written again when written for an older step.
                if (me == 0L || item.m_crafterID != me || s_dataOf == null || s_get == null) return;
                object info = s_dataOf.Invoke(null, new object[] { item });
                var data = info != null ? s_get.Invoke(info, new object[] { "" }) : null;
                // forged is 0 when there is no data, which the next line treats as never worked.
                int forged = data != null ? (int)s_level.GetValue(data) : 0;
                if (forged <= 0) return;
                int interval = s_interval.Value;
                string who;
                int now = LevelNow(item, forged, out who);
                if (who == NoPlayer || who == NotYet || interval <= 0) return;
                // An item never written here is taken as written at its forged level. Example:
                // forged 50, now 75, interval 5 gives tier 10 against 15, so it is stale and
                // written again.
                int was = s_written.TryGetValue(item, out Written w) ? w.Level : forged;
                if (!Stale(was, now, interval)) return;
                ReApply(item, data);
                Caught++;
                // At most twenty of these lines, while Caught counts them all.
                if (s_caughtLogs++ < 20)
                    TuneupsPlugin.Log?.LogInfo("Bonus follows your Blacksmithing level: " + item.m_shared.m_name +
                        " (made at Blacksmithing " + forged + ") came into your inventory written for Blacksmithing " + was + "; written again for your " + now + ".");
            }
            catch (Exception e) { FailedLevel(e); }
        }

        // An item written in one Blacksmithing step is out of date when that count of steps has moved on.
        internal static bool Stale(int was, int now, int every)
        {
            // Example: 49 and 50 with a step of 5 give tiers 9 and 10, so stale; 72 and 74 are
            // both tier 14, so not stale. A step of zero or less is never stale.
            return every > 0 && was / every != now / every;
        }

        // Each new step of the character's Blacksmithing writes the items you carry again.
        private static void AfterLevelup(Player __instance)
        {
            // The hook does not check which skill rose; the Blacksmithing tier comparison below
            // filters the calls.
            if (!LevelActive || __instance == null || __instance != Player.m_localPlayer) return;
            try
            {
                int interval = s_interval.Value;
                if (interval <= 0) return;
                int level = (int)s_playerLevel.Invoke(null, new object[] { __instance });
                // A level-up inside the same tier does nothing; the first one after s_lastTier is
                // -1 always refreshes.
                if (level / interval == s_lastTier) return;
                s_lastTier = level / interval;
                Refresh("your Blacksmithing reached " + level, "Bonus follows your Blacksmithing level");
            }
            catch (Exception e) { FailedLevel(e); }
        }

        /// <summary>
        /// Compared by value in Raise and AfterAdd, so SmithLevel and LevelNow must return these
        /// exact constants.
        /// </summary>
        internal const string NoPlayer = "your character has not loaded yet";
        internal const string NotYet = "yours, your Blacksmithing level is not known yet";

        // Writes the upgraded items you carry again (weapons, and armor too with the level part).
        internal static void Refresh(string why, string what = Key)
        {
            // The level label also counts items that have only armor, so turning the level feature
            // off still rewrites armor back to BlacksmithingExpanded's value.
            bool levels = LevelActive || what == "Bonus follows your Blacksmithing level";
            try
            {
                Player p = Player.m_localPlayer;
                // Needs the local player and the handles from Find; otherwise it returns without a
                // log line.
                if (p == null || s_dataOf == null || s_get == null || s_apply == null) return;
                int n = 0;
                foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
                {
                    // Skips items with no damage, unless the level feature applies and the item
                    // has armor.
                    if (item == null || item.m_shared == null
                        || (item.m_shared.m_damages.GetTotalDamage() <= 0f && !(levels && item.m_shared.m_armor > 0f))) continue;
                    object info = s_dataOf.Invoke(null, new object[] { item });
                    object data = info != null ? s_get.Invoke(info, new object[] { "" }) : null;
                    // Items BlacksmithingExpanded never worked (level 0 or no data) are left
                    // alone.
                    if (data == null || (int)s_level.GetValue(data) <= 0) continue;
                    // Always the instance path: this data belongs to the item it came from, and
                    // the postfixes do the rewrite.
                    s_apply.Invoke(data, null);
                    n++;
                }
                TuneupsPlugin.Log?.LogInfo(what + " " + why + ": " + n + " upgraded " + (levels ? "items" : "weapons") + " you carry written again.");
            }
            catch (Exception e)
            {
                // On failure only a warning is logged; the carried items change the next time they
                // load.
                TuneupsPlugin.Log?.LogWarning(what + " " + why + ": the " + (levels ? "items" : "weapons") + " you carry change when they next load (" + e.Message + ").");
            }
        }

        /// <summary>
        /// At most one decimal, with invariant culture: 58.5 gives "58.5", 54 gives "54", 1.0833
        /// gives "1.1".
        /// </summary>
        private static string F(float v) { return v.ToString("0.#", CultureInfo.InvariantCulture); }

        // What each damage type gets: the WHOLE bonus (whole), or a share in proportion to its own damage
        // (of the physical total in percentage mode). Elements count only when `elements` is on; types
        // without damage get nothing. Null = no bonus or no damage to give it to.
        internal static float[] Share(float[] baseV, float[] stored, bool elements, bool percent, bool whole = false)
        {
            float total = 0f, phys = 0f, sent = 0f;
            for (int i = 0; i < baseV.Length; i++)
            {
                if (baseV[i] <= 0f) continue;
                // total is the whole stored bonus, counted only over types the item has.
                total += stored[i];
                if (i < 3) phys += baseV[i];
                // sent is the damage that can receive a share: the physical types always, elements
                // only with elements on.
                if (i < 3 || elements) sent += baseV[i];
            }
            // Null when there is no bonus or no eligible damage, which makes SpreadBonus fall back
            // to the level-only path.
            if (total <= 0f || sent <= 0f) return null;
            var extra = new float[baseV.Length];
            if (whole)
            {
                // Whole mode, example with base slash 90, fire 30 and stored slash 54: slash and
                // fire each get +54, or only slash when elements are off.
                for (int i = 0; i < baseV.Length; i++) if (baseV[i] > 0f && (i < 3 || elements)) extra[i] = total;
                return extra;
            }
            // Percent mode shares by physical damage: 54 / 90 = 0.6, so slash +54 and fire +18.
            // Flat mode shares by all sent damage: 54 / 120 = 0.45, so slash +40.5 and fire +13.5.
            // With no physical damage, percent mode falls back to sent.
            float scale = percent && phys > 0f ? total / phys : total / sent;
            for (int i = 0; i < baseV.Length; i++) if (baseV[i] > 0f && (i < 3 || elements)) extra[i] = baseV[i] * scale;
            return extra;
        }

        internal static float[] Values(HitData.DamageTypes d)
        {
            // Same order as Fields and Types; every array index in this class means the same type.
            return new[] { d.m_blunt, d.m_slash, d.m_pierce, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit };
        }

        internal static HitData.DamageTypes With(HitData.DamageTypes d, float[] v)
        {
            // Writes all eight values in the order Values reads them; callers store the returned
            // value back into m_shared.m_damages.
            d.m_blunt = v[0]; d.m_slash = v[1]; d.m_pierce = v[2]; d.m_fire = v[3];
            d.m_frost = v[4]; d.m_lightning = v[5]; d.m_poison = v[6]; d.m_spirit = v[7];
            return d;
        }

        /// <summary>
        /// Set once FindLevel and PatchApply have succeeded; a failure leaves it false so the
        /// search runs again.
        /// </summary>
        private static bool s_levelFound;
        private static bool s_hooksPatched;
        /// <summary>
        /// Makes the first Apply also start the level feature and the infusion, exactly once.
        /// </summary>
        private static bool s_started;
        private static int s_levelLogs;
        private static int s_keepLogs;
        private static int s_levelErrors;
        private static int s_caughtLogs;
        /// <summary>
        /// Items Wait turned away because the queue was full; reported and reset by Replay.
        /// </summary>
        private static int s_notKept;
        // Bounded so a session that never loads your character holds no more items than this.
        internal const int MaxWaiting = 4096;
        internal static string LevelState = "off: not set up yet";
        /// <summary>
        /// The last Blacksmithing tier the inventory was written at; -1 until AfterPlayerLoad sets
        /// it.
        /// </summary>
        private static int s_lastTier = -1;
        /// <summary>
        /// Pairs of weak references, item to its BlacksmithingItemData, queued until the character
        /// loads.
        /// </summary>
        private static readonly List<KeyValuePair<WeakReference, WeakReference>> s_waiting =
            new List<KeyValuePair<WeakReference, WeakReference>>();
        /// <summary>
        /// A small class so the table's value can be updated in place with GetValue(...).Level.
        /// </summary>
        private sealed class Written { public int Level; }
        /// <summary>
        /// Keyed by item identity; an entry goes away with its item, so nothing outlives the items
        /// it describes.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, Written> s_written =
            new ConditionalWeakTable<ItemDrop.ItemData, Written>();

        /// <summary>
        /// Holds log keys already printed and the one-time NoPlayer flag.
        /// </summary>
        private static readonly HashSet<string> s_levelSeen = new HashSet<string>();
        /// <summary>
        /// Armor bonus in the item data and base armor in the base-stat record, both floats checked
        /// by FindLevel.
        /// </summary>
        private static FieldInfo s_armorBonus, s_baseArmor;
        private static MethodInfo s_playerLevel;
        /// <summary>
        /// BlacksmithingExpanded's own tier settings, read live so changes there apply the next
        /// time an item is written.
        /// </summary>
        private static ConfigEntry<int> s_interval, s_flatPerTier;
        private static ConfigEntry<float> s_pctPerTier, s_armorPerTier, s_armorCap;
        private static ConfigEntry<bool> s_damageOn, s_armorOn;

        // On top of Upgrade every damage type: the items you made or last upgraded yourself use your
        // Blacksmithing level now for the level part of their bonus, when it is higher.
        internal const string LevelName = "Bonus follows your Blacksmithing level";
        internal const string LevelKey = "Bonus follows your Blacksmithing level";
        internal const string LevelDescription =
            "BlacksmithingExpanded works out an item's bonus only once, at the moment you craft or upgrade it, from two " +
            "parts: your Blacksmithing level at that moment (with its default settings 1% of a weapon's physical " +
            "damage, or 0.5 armor, for every 5 levels) and the item's quality (by default 5% per star). After " +
            "that the level part never changes, however high your Blacksmithing gets: a sword you upgraded at " +
            "level 15 keeps the level 15 part for good (its tooltip says Forged at Blacksmithing 15). With " +
            "this on, an item you made or last upgraded yourself uses your Blacksmithing level now instead, when " +
            "that is higher (Dyrnwyn upgraded at level 50, you are 75 now: its level part goes from 10% to 15% " +
            "of its physical damage, on top of the quality part). Only the level part is swapped, it is never " +
            "added twice; the quality part stays as BlacksmithingExpanded worked it out, and no item ever gets less than " +
            "BlacksmithingExpanded gave it. Items you made or upgraded before get it too, as soon as they load; the ones " +
            "you carry, and those in chests and on stands near you when you log in (they load before your " +
            "character does), change as soon as your character has loaded; the ones you carry change again each " +
            "time your level reaches the next step (every 5 levels), and an item you take out of a chest gets " +
            "your level now as it comes into your inventory. Nothing BlacksmithingExpanded saves with the item is " +
            "changed, so turning this off puts the old bonus back, and the tooltip line Forged at Blacksmithing " +
            "still shows the level the item was made at. Items made or last upgraded by someone else keep the " +
            "level they were made at (your game does not know that player's level now). Damage and armor " +
            "only: durability, shield block and the extra element at level 75 stay as BlacksmithingExpanded made them " +
            "(for the extra element see Elemental infusion follows your level). With Upgrade every damage " +
            "type on, every damage type gets the raised bonus. Only switches on with BlacksmithingExpanded " +
            "1.2.4's code (or code exactly like it). Off: as BlacksmithingExpanded does it (the level you had at the " +
            "moment you crafted or upgraded the item). Can be turned on and off while you play. Each player's " +
            "own setting (for the items your game loads).";
        /// <summary>
        /// Read through FollowLevel; stays null until BindLevel has run.
        /// </summary>
        private static ConfigEntry<bool> s_follow;

        internal static ConfigEntry<bool> BindLevel(ConfigFile config)
        {
            // Defaults to on, like the other two switches.
            s_follow = config.Bind("8 - BlacksmithingExpanded", LevelName, true, LevelDescription);
            // The infusion's setting is bound here too, and its change event is wired so that it
            // switches on and off during play.
            Infusion.Bind(config).SettingChanged += (s, e) => Infusion.Apply(Infusion.Setting.Value);
            return s_follow;
        }

        /// <summary>
        /// False while unbound, so Apply does not start the level feature before BindLevel.
        /// </summary>
        internal static bool FollowLevel { get { return s_follow != null && s_follow.Value; } }
        internal static bool LevelActive { get; private set; }
        /// <summary>
        /// Raised, Replayed and Caught count items raised, replayed and caught on entering the
        /// inventory; only incremented in this class.
        /// </summary>
        internal static int Raised;
        internal static int Replayed;
        internal static int Caught;

        // The extra element BlacksmithingExpanded's elemental infusion gives a weapon only when it is worked on at
        // its Elemental unlock level or above. With this on, a weapon you made or last upgraded yourself below
        // that level gets the extra element as it loads once your Blacksmithing is at that level: one element the
        // weapon has none of, the same one each time, worth BlacksmithingExpanded's own amount for your level now
        // and the weapon's quality. Nothing is saved with the weapon.
        internal static class Infusion
        {
            internal const string Key = "Elemental infusion follows your level";
            internal const string Description =
                "BlacksmithingExpanded gives a weapon an extra element of its own (its elemental infusion, " +
                "with its Enable elemental bonus and Add elemental at milestone on) from its Elemental unlock " +
                "level (75 by default), but only at the moment it works the weapon's bonus out: when you craft " +
                "the weapon, or upgrade it, with your Blacksmithing at that level or above. It is one element the " +
                "weapon has none of (fire, frost, lightning, poison or spirit), picked at random, worth " +
                "BlacksmithingExpanded's elemental bonus for your level and the weapon's quality, and it is " +
                "kept with the weapon. So a weapon you made below that level has no extra element, and gets one " +
                "only when you upgrade it again at that level or above (an upgrade already gives it: BlacksmithingExpanded " +
                "works the bonus out at your level then, and Bonus on upgrade for items without it does the same " +
                "for weapons without BlacksmithingExpanded's bonus). Bonus follows your Blacksmithing level raises " +
                "the level part of the bonus, not this. With this on, a weapon you made or last upgraded yourself " +
                "that was forged below that level gets the extra element as it loads, once your Blacksmithing " +
                "is at that level: the element is picked the way BlacksmithingExpanded picks it (one the weapon has " +
                "none of), the same one each time for the same weapon, and the amount is BlacksmithingExpanded's own for your Blacksmithing " +
                "level now and the weapon's quality, so it grows as your level does. Weapons only, as in " +
                "BlacksmithingExpanded, and not a weapon whose upgrade bonus went to an element it already has " +
                "(Frostner's frost), unless Keep the extra element is on (as BlacksmithingExpanded does it then). " +
                "Nothing is saved with the weapon: turning this off takes the extra element away again (at once for " +
                "the weapons you carry, the others when they next load), and the tooltip line Forged at Blacksmithing " +
                "still shows the level the weapon was made at. When you upgrade the weapon at that level or above, " +
                "BlacksmithingExpanded gives it its own extra element (kept with it, its element picked anew) and this " +
                "leaves it: never two. Weapons made or last upgraded by someone else are left as they are (your " +
                "game doesn't know that player's level). Upgrade every damage type leaves the extra element as " +
                "it is. Only switches on with BlacksmithingExpanded 1.2.4's code (or code exactly like it). Off: as " +
                "BlacksmithingExpanded does it (no extra element until the weapon is upgraded at that level). Can be turned " +
                "on and off while you play. Each player's own setting (for the weapons your game loads: yours, " +
                "and those in chests and on stands near you).";
            internal const string Name = "Elemental infusion follows your level";
            internal static ConfigEntry<bool> Setting;
            /// <summary>
            /// Counts extra elements added; Refresh and Replay take the difference to report how
            /// many got one.
            /// </summary>
            internal static int Added;

            /// <summary>
            /// Set once Find succeeds and never cleared; a failure leaves it false so Find runs
            /// again.
            /// </summary>
            private static bool s_found;
            /// <summary>
            /// Hook runs at most once; Active decides at run time whether the postfixes do
            /// anything.
            /// </summary>
            private static bool s_hooked;
            private static int s_logs;
            private static int s_skipLogs;
            private static int s_errors;
            private static int s_notKept;

            /// <summary>
            /// Elements[k] is damage type k + 3. Find requires BlacksmithingExpanded to use these
            /// names as m_ fields in lowercase, as load strings, and as "damage" field suffixes.
            /// </summary>
            internal static readonly string[] Elements = { "Fire", "Frost", "Lightning", "Poison", "Spirit" };

            internal static bool Active { get; private set; }
            internal static string State = "off: not set up yet";
            // Lines logged already, each once.
            private static readonly HashSet<string> s_seen = new HashSet<string>();

            // The level each weapon was last written at.
            private sealed class Written { public int Level; }
            private static readonly ConditionalWeakTable<ItemDrop.ItemData, Written> s_written =
                new ConditionalWeakTable<ItemDrop.ItemData, Written>();
            /// <summary>
            /// The last level the weapons were written at, so AfterLevelup can tell when a new step
            /// or the unlock is reached.
            /// </summary>
            private static int s_lastLevel = -1;
            // Weapons that loaded before your character, written again once it has loaded.
            private static readonly List<KeyValuePair<WeakReference, WeakReference>> s_waiting =
                new List<KeyValuePair<WeakReference, WeakReference>>();

            private static MethodInfo s_effTier;     // CalculateElementalEffectiveTier(levelTier, quality)
            private static MethodInfo s_specific;    // ApplySpecificInfusion(element, baseStats, tier, item data)
            private static FieldInfo s_infusion;     // item data "infusion" (string), the element BlacksmithingExpanded gave an item

            private static ConfigEntry<bool> s_on;          // cfg_EnableElementalBonus
            private static ConfigEntry<bool> s_milestone;   // cfg_AlwaysAddElementalAtMax
            private static ConfigEntry<int> s_unlock;       // cfg_ElementalUnlockLevel

            /// <summary>
            /// Zero while the setting hasn't been found.
            /// </summary>
            internal static int Unlock { get { return s_unlock == null ? 0 : s_unlock.Value; } }

            internal static int Waiting { get { return s_waiting.Count; } }

            internal static ConfigEntry<bool> Bind(ConfigFile config)
            {
                return Setting = config.Bind("8 - BlacksmithingExpanded", Key, true, Description);
            }

            internal static void Apply(bool on)
            {
                try
                {
                    if (!on)
                    {
                        bool was = Active;
                        Active = false;
                        State = "off: turned off in the settings";
                        // Turning off drops the queue, since queued weapons no longer need an
                        // element.
                        s_waiting.Clear();
                        // BlacksmithingExpanded's applier rebuilds damage from the stored stats,
                        // and with Active false the postfix adds no element, so carried weapons
                        // lose it at once.
                        if (was) Refresh("turned off");
                        return;
                    }
                    string why;
                    if (!s_found)
                    {
                        if (!Find(out why))
                        {
                            State = "off: " + why;
                            FileLog.Setup(TuneupsPlugin.Log, "Elemental infusion follows your level not used: " + why + ".");
                            return;
                        }
                        s_found = true;
                    }
                    if (!s_hooked)
                    {
                        s_hooked = true;
                        // Hook adds this class's own postfixes to the same appliers, next to the
                        // spread and level ones.
                        Hook();
                    }
                    bool wasOn = Active;
                    Active = true;
                    State = "on";
                    FileLog.Setup(TuneupsPlugin.Log,
                        "Elemental infusion follows your level on: weapons you made or last upgraded yourself " +
                        "that were forged below BlacksmithingExpanded's Elemental unlock level (" + s_unlock.Value + ") get its " +
                        "extra element as they load once your Blacksmithing is at that level (BlacksmithingExpanded's Enable " +
                        "elemental bonus " + (s_on.Value ? "on" : "off") + ", Add elemental at milestone " +
                        (s_milestone.Value ? "on" : "off") + "; Keep the extra element " +
                        (BlacksmithingFix.Active ? "on" : "off") + ").");
                    if (!wasOn) Refresh("turned on");
                }
                catch (Exception e)
                {
                    Active = false;
                    State = "off: an error (" + e.Message + ")";
                    TuneupsPlugin.Log?.LogWarning("Elemental infusion follows your level: " + e.Message +
                        "; weapons get BlacksmithingExpanded's extra element only as it gives it.");
                }
            }

            // Finds BlacksmithingExpanded's elemental infusion on top of what the level part needs, and checks
            // that its code is the one this was made for.
            internal static bool Find(out string why)
            {
                // FindLevel runs Find first, so all three lookups chain and share the handles they
                // store.
                if (!FindLevel(out why)) return false;
                // Refresh, AfterAdd and Replay all need the item-data lookups, so the infusion
                // declines without them.
                if (s_dataOf == null || s_get == null)
                    { why = "BlacksmithingExpanded's item data can't be read"; return false; }
                Type bse = BlacksmithingFix.BseType();
                Type statsType = bse.GetNestedType("ItemBaseStats", BindingFlags.Public | BindingFlags.NonPublic);
                FieldInfo infusion = AccessTools.DeclaredField(s_dataType, "infusion");
                MethodInfo tier = AccessTools.DeclaredMethod(bse, "CalculateElementalEffectiveTier", new[] { typeof(int), typeof(int) });
                MethodInfo specific = AccessTools.DeclaredMethod(bse, "ApplySpecificInfusion",
                    new[] { typeof(string), statsType, typeof(float), s_dataType });
                MethodInfo elemental = AccessTools.DeclaredMethod(bse, "ApplyElementalInfusion");
                MethodInfo ca = AccessTools.DeclaredMethod(bse, "ApplyCraftingBonuses", new[] { typeof(ItemDrop.ItemData), typeof(int) });
                if (infusion == null || infusion.FieldType != typeof(string)
                    || tier == null || !tier.IsStatic || tier.ReturnType != typeof(float)
                    || specific == null || !specific.IsStatic
                    || elemental == null || ca == null)
                    { why = "BlacksmithingExpanded's elemental infusion isn't the one this was made for"; return false; }
                // Reads differs from Uses: it also records ldfld and ldstr and skips division.
                var calls = Reads(ca);
                string[] needCa = { "call IsWeapon", "call HasElementalDamageBonus", "call CalculateElementalEffectiveTier",
                    "call ApplySpecificInfusion", "call ApplyElementalInfusion", "ldfld infusion",
                    "ldsfld cfg_EnableElementalBonus", "ldsfld cfg_ElementalUnlockLevel", "ldsfld cfg_AlwaysAddElementalAtMax" };
                // ApplyCraftingBonuses must still do the weapon test, the element check, tier and
                // infusion calls, and read the three elemental settings. Infuse repeats those
                // conditions.
                foreach (string need in needCa) if (!calls.Contains(need))
                    { why = "BlacksmithingExpanded gives its elemental infusion in a way this wasn't made for (ApplyCraftingBonuses: " + need + ")"; return false; }
                // every element must be picked by ApplyElementalInfusion and stored by ApplySpecificInfusion
                var picks = Reads(elemental);
                // Each element must be read as m_<element> and loaded as its name in
                // ApplyElementalInfusion, and stored as damage<Element> in ApplySpecificInfusion.
                foreach (string element in Elements)
                    if (!picks.Contains("ldfld m_" + element.ToLowerInvariant()) || !picks.Contains("ldstr " + element)
                        || !Reads(specific).Contains("stfld damage" + element))
                        { why = "BlacksmithingExpanded picks its infusion's element in a way this wasn't made for (" + element + ")"; return false; }
                // ApplySpecificInfusion may store only the element fields and the infusion tag, and call only these
                foreach (string use in Reads(specific))
                    if ((use.StartsWith("stfld ", StringComparison.Ordinal) && use != "stfld infusion"
                            && (!use.StartsWith("stfld damage", StringComparison.Ordinal)
                                || Array.IndexOf(Elements, use.Substring("stfld damage".Length)) < 0))
                        || (use.StartsWith("call ", StringComparison.Ordinal) && use != "call get_Value"
                            && use != "call GetTotalPhysicalDamage" && use != "call op_Equality"))
                        { why = "BlacksmithingExpanded works its infusion out in a way this wasn't made for (ApplySpecificInfusion: " + use + ")"; return false; }
                // Uses the outer class's private Setting helper; a nested class may call it.
                var on = AllDamageUpgrade.Setting<bool>(bse, "cfg_EnableElementalBonus");
                var milestone = AllDamageUpgrade.Setting<bool>(bse, "cfg_AlwaysAddElementalAtMax");
                var unlock = AllDamageUpgrade.Setting<int>(bse, "cfg_ElementalUnlockLevel");
                if (on == null || milestone == null || unlock == null)
                    { why = "BlacksmithingExpanded's elemental settings aren't set up"; return false; }
                s_infusion = infusion;
                s_effTier = tier;
                s_specific = specific;
                s_on = on;
                s_milestone = milestone;
                s_unlock = unlock;
                return true;
            }

            // The methods a method calls, the fields it reads and stores, and the strings it loads.
            private static HashSet<string> Reads(MethodInfo m)
            {
                var names = new HashSet<string>();
                foreach (CodeInstruction instruction in PatchProcessor.GetOriginalInstructions(m))
                {
                    if (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
                    {
                        if (instruction.operand is MethodInfo call) names.Add("call " + call.Name);
                    }
                    else if (instruction.opcode == OpCodes.Ldfld || instruction.opcode == OpCodes.Stfld
                        || instruction.opcode == OpCodes.Ldsfld)
                    {
                        if (instruction.operand is FieldInfo field) names.Add(instruction.opcode.Name + " " + field.Name);
                    }
                    else if (instruction.opcode == OpCodes.Ldstr)
                    {
                        if (instruction.operand is string text) names.Add("ldstr " + text);
                    }
                }
                return names;
            }

            private static void Hook()
            {
                Harmony harmony = TuneupsPlugin.Harmony;
                // The same appliers AllDamageUpgrade patched; both sets of postfixes run after
                // each apply.
                harmony.Patch(AllDamageUpgrade.s_apply,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(Infusion), "AfterApply")));
                harmony.Patch(AllDamageUpgrade.s_applyThrown,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(Infusion), "AfterApplyThrown")));
                // The same game hooks as the level feature, with this class's handlers; a missing
                // method is skipped without a log line.
                MethodInfo load = AccessTools.DeclaredMethod(typeof(Player), "Load", new[] { typeof(ZPackage) });
                if (load != null)
                    harmony.Patch(load, postfix: new HarmonyMethod(
                        AccessTools.Method(typeof(Infusion), "AfterPlayerLoad")));
                MethodInfo up = AccessTools.DeclaredMethod(typeof(Player), "OnSkillLevelup");
                if (up != null)
                    harmony.Patch(up, postfix: new HarmonyMethod(
                        AccessTools.Method(typeof(Infusion), "AfterLevelup")));
                foreach (Type[] args in new[] {
                    new[] { typeof(ItemDrop.ItemData) },
                    new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) },
                    new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) } })
                {
                    MethodInfo m = AccessTools.DeclaredMethod(typeof(Inventory), "AddItem", args);
                    if (m != null && m.ReturnType == typeof(bool))
                        harmony.Patch(m, postfix: new HarmonyMethod(AccessTools.Method(typeof(Infusion), "AfterAdd")));
                }
            }

            private static void AfterApply(object __instance)
            {
                // Only the infusion switch matters here; the level and spread switches don't gate
                // it.
                if (!Active || __instance == null) return;
                try { Infuse(AllDamageUpgrade.s_itemGetter.Invoke(__instance, null) as ItemDrop.ItemData, __instance); }
                catch (Exception e) { Failed(e); }
            }

            private static void AfterApplyThrown(object[] __args)
            {
                if (!Active || __args == null || __args.Length < 2) return;
                try { Infuse(__args[0] as ItemDrop.ItemData, __args[1]); }
                catch (Exception e) { Failed(e); }
            }

            private static void Failed(Exception e)
            {
                // Limited to three warnings; the inner exception is shown because reflection wraps
                // failures.
                if (s_errors++ < 3)
                    TuneupsPlugin.Log?.LogWarning("Elemental infusion follows your level: " +
                        (e.InnerException ?? e).Message + "; this weapon keeps what BlacksmithingExpanded gave it.");
            }

            // One element the weapon has none of, by the item name and the crafter's ID, the same one each time
            // for the same weapon. -1 = the weapon has them all.
            internal static int Pick(float[] baseV, string name, long crafter)
            {
                var none = new List<int>();
                // `!(x > 0f)` also counts a NaN value as having none of that element.
                for (int i = 3; i < 8; i++) if (!(baseV[i] > 0f)) none.Add(i); // fire frost lightning poison spirit
                if (none.Count == 0) return -1;
                // The name and the crafter's ID are hashed with the game's stable hash, so the
                // same weapon gets the same element each session.
                int hash = StringExtensionMethods.GetStableHashCode(name + "|" + crafter.ToString(CultureInfo.InvariantCulture));
                // The uint cast keeps a negative hash in range. Example: a weapon with fire
                // already has frost, lightning, poison and spirit left, and hash % 4 picks among
                // them.
                return none[(int)((uint)hash % (uint)none.Count)];
            }

            // Adds the extra element to a weapon forged below the unlock level when your Blacksmithing is at it
            // now. Null = nothing done; otherwise a short label of what happened.
            internal static string Infuse(ItemDrop.ItemData item, object data)
            {
                if (item == null || item.m_shared == null || data == null) return null;
                int forged = (int)s_level.GetValue(data);
                int unlock = s_unlock.Value;
                // Acts only on weapons forged between level 1 and unlock − 1 with no stored
                // infusion, while both of BlacksmithingExpanded's elemental settings are on.
                if (forged <= 0 || forged >= unlock || !s_on.Value || !s_milestone.Value || !item.IsWeapon()
                    || !String.IsNullOrEmpty(s_infusion.GetValue(data) as string)) return null;
                string name = item.m_shared.m_name;
                Player p = Player.m_localPlayer;
                long me = p != null ? p.GetPlayerID() : 0L;
                int now = me != 0L && item.m_crafterID == me ? (int)s_playerLevel.Invoke(null, new object[] { p }) : 0;
                // no character loaded yet, or its level not known yet: written again when it has loaded
                if (me == 0L || item.m_crafterID == me && now <= 0)
                {
                    if (s_waiting.Count < MaxWaiting)
                        s_waiting.Add(new KeyValuePair<WeakReference, WeakReference>(
                            new WeakReference(item), new WeakReference(data)));
                    else s_notKept++;
                    // The queued weapon stays without the element until Replay applies it again.
                    return "waiting";
                }
                if (item.m_crafterID != me)
                {   // your game doesn't know that player's Blacksmithing level
                    Skip(name + "|other|" + item.m_crafterID,
                        name + " (quality " + item.m_quality + ", made at Blacksmithing " + forged +
                        ") was made or last upgraded by " + (String.IsNullOrEmpty(item.m_crafterName) ? "someone else" : item.m_crafterName) +
                        ": no extra element (your game doesn't know that player's level).");
                    return "others";
                }
                // The level is recorded before the below-unlock return, so AfterAdd's Rewrite can
                // later see the unlock being crossed.
                s_written.GetValue(item, _ => new Written()).Level = now;
                // Below the unlock nothing is added; the applier already wrote damage without the
                // element.
                if (now < unlock) return "below";
                var fields = new float[Fields.Length];
                for (int i = 0; i < Fields.Length; i++)
                    fields[i] = (float)s_fields[i].GetValue(data);
                string own = null;
                // own is the first element that holds a stored bonus, meaning the upgrade bonus
                // went to that element.
                for (int i = 3; i < 8; i++) if (fields[i] > 0f) { own = Types[i] + " +" + F(fields[i]); break; }
                if (own != null && !BlacksmithingFix.Active)
                {   // its upgrade bonus went to an element of its own: only Keep the extra element adds one then
                    Skip(name + "|own", name + " (quality " + item.m_quality + ", made at Blacksmithing " + forged +
                        "): its upgrade bonus went to its own " + own + ", so BlacksmithingExpanded gives it no extra " +
                        "element (Keep the extra element is off); left as it is.");
                    return "own element";
                }
                var stats = AllDamageUpgrade.s_baseStats.Invoke(null, new object[] { item });
                // Without cached base stats there is no safe base to add to, so nothing is done.
                if (stats == null || !(bool)AllDamageUpgrade.s_cached.GetValue(stats)) return null;
                var baseV = AllDamageUpgrade.Values((HitData.DamageTypes)AllDamageUpgrade.s_damages.GetValue(stats));
                int pick = Pick(baseV, name, item.m_crafterID);
                if (pick < 0)
                {   // every element already: nothing left to add
                    Skip(name + "|none", name + ": it has every element already; BlacksmithingExpanded gives it no extra element.");
                    return "no element";
                }
                string element = Elements[pick - 3];
                // BlacksmithingExpanded's own effective tier from your level's tier count (an
                // interval of at least 1) and the weapon's quality. Example: level 75 with
                // interval 5 gives tier count 15.
                float tier = (float)s_effTier.Invoke(null,
                    new object[] { now / System.Math.Max(1, AllDamageUpgrade.s_interval.Value), item.m_quality });
                var field = s_fields[pick];
                float before = (float)field.GetValue(data);
                object stored = s_infusion.GetValue(data);
                float gained;
                // ApplySpecificInfusion writes into the item data. The gain is read, then the
                // field and the tag are restored in finally, even when the call throws.
                try
                {
                    s_specific.Invoke(null, new object[] { element, stats, tier, data });
                    gained = (float)field.GetValue(data);
                }
                finally
                {
                    // the item data is put back as it was: nothing is saved with the weapon
                    field.SetValue(data, before);
                    s_infusion.SetValue(data, stored);
                }
                // `!(gained > 0f)` also rejects NaN.
                if (!(gained > 0f)) return null;
                HitData.DamageTypes damages = item.m_shared.m_damages;
                float[] d = AllDamageUpgrade.Values(damages);
                // Set, not added: Pick chose a type with no positive base damage, so repeated
                // applies don't stack the element.
                d[pick] = baseV[pick] + gained;
                item.m_shared.m_damages = AllDamageUpgrade.With(damages, d);
                Added++;
                // Logged once per weapon name, tier and quality, and at most thirty lines.
                if (s_seen.Add(name + "|added|" + (now / System.Math.Max(1, AllDamageUpgrade.s_interval.Value)) + "|" + item.m_quality)
                    && s_logs++ < 30)
                    TuneupsPlugin.Log?.LogInfo("Elemental infusion follows your level: " + name +
                        " (quality " + item.m_quality + ", made at Blacksmithing " + forged +
                        "; yours, your Blacksmithing now " + now + ") has no extra element from BlacksmithingExpanded (it gives one only when a weapon " +
                        "is crafted or upgraded at " + unlock + " or above): " + AllDamageUpgrade.Types[pick] + " +" +
                        F(gained) + " added as it loads (BlacksmithingExpanded's own amount for Blacksmithing " + now +
                        " and quality " + item.m_quality + "; the element picked among the ones it has none of" +
                        (own != null ? "; its upgrade bonus went to its own " + own + ", Keep the extra element is on" : "") + ").");
                return element + " " + F(gained);
            }

            private static void Skip(string key, string line)
            {
                // Each key is logged once, with at most twenty skip lines.
                if (s_seen.Add(key) && s_skipLogs++ < 20)
                    TuneupsPlugin.Log?.LogInfo("Elemental infusion follows your level: " + line);
            }

            private static void AfterPlayerLoad(Player __instance)
            {
                if (!Active || __instance == null || __instance != Player.m_localPlayer) return;
                try
                {
                    // Seeds s_lastLevel so AfterLevelup compares against the level seen at load.
                    s_lastLevel = (int)AllDamageUpgrade.s_playerLevel.Invoke(null, new object[] { __instance });
                    // the weapons you carry first, then the ones loaded before the character.
                    Refresh("your character has loaded (Blacksmithing " + s_lastLevel + ")");
                    // Replay comes after Refresh so it can skip weapons Refresh already wrote.
                    Replay();
                }
                catch (Exception e) { Failed(e); }
            }

            // Writes the weapons you carry again at each new step of your Blacksmithing at or above the unlock level.
            private static void AfterLevelup(Player __instance)
            {
                if (!Active || __instance == null || __instance != Player.m_localPlayer) return;
                try
                {
                    int level = (int)AllDamageUpgrade.s_playerLevel.Invoke(null, new object[] { __instance });
                    int every = System.Math.Max(1, AllDamageUpgrade.s_interval.Value);
                    int previous = s_lastLevel;
                    s_lastLevel = level;
                    // && binds first: return below the unlock, or when already at or above it and
                    // still in the same step. Example with unlock 75 and step 5: 74 to 75
                    // refreshes, 76 to 77 does not, 79 to 80 refreshes.
                    if (level < s_unlock.Value || previous >= s_unlock.Value && previous / every == level / every) return;
                    Refresh("your Blacksmithing reached " + level);
                }
                catch (Exception e) { Failed(e); }
            }

            private static void AfterAdd(Inventory __instance, object[] __args, bool __result)
            {
                if (!Active || !__result || __instance == null) return;
                Player p = Player.m_localPlayer;
                if (p == null || __instance != p.GetInventory()) return;
                try
                {
                    ItemDrop.ItemData item = AllDamageUpgrade.Added(__instance, __args);
                    // Weapons only, and only your own below.
                    if (item == null || !item.IsWeapon()) return;
                    long me = p.GetPlayerID();
                    if (me == 0L || item.m_crafterID != me) return;
                    object info = AllDamageUpgrade.s_dataOf.Invoke(null, new object[] { item });
                    object data = info != null ? AllDamageUpgrade.s_get.Invoke(info, new object[] { "" }) : null;
                    int forged = data != null ? (int)AllDamageUpgrade.s_level.GetValue(data) : 0;
                    int unlock = s_unlock.Value;
                    // Forged at or above the unlock, BlacksmithingExpanded already gave the
                    // element.
                    if (forged <= 0 || forged >= unlock) return; // forged at the unlock or above: the element is already there
                    int now = (int)AllDamageUpgrade.s_playerLevel.Invoke(null, new object[] { p });
                    if (now <= 0) return;
                    // a weapon written already is written again only when it is out of date
                    if (s_written.TryGetValue(item, out Written w) && !Rewrite(w.Level, now, unlock,
                        AllDamageUpgrade.s_interval.Value)) return;
                    AllDamageUpgrade.ReApply(item, data);
                }
                catch (Exception e) { Failed(e); }
            }

            // Whether a weapon written at one level is out of date at another: a new step, or the unlock
            // level crossed in either direction.
            internal static bool Rewrite(int was, int now, int unlock, int interval)
            {
                // Example with unlock 73 and step 5: 72 and 73 share tier 14, but the unlock is
                // crossed, so true. 74 and 75 differ in tier, so true. A step of zero or less
                // counts as 1.
                return was / System.Math.Max(1, interval) != now / System.Math.Max(1, interval)
                    || (was >= unlock) != (now >= unlock);
            }

            // Writes the weapons you carry that were forged below the unlock level again. Returns how many.
            internal static int Refresh(string why)
            {
                int n = 0, done = 0;
                Player p = Player.m_localPlayer;
                if (p == null) return 0;
                int before = Added;
                // A copy of the items is walked, so rewrites during the loop don't disturb the
                // enumeration.
                foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems().ToArray())
                {
                    if (item == null || item.m_shared == null || !item.IsWeapon()) continue;
                    object info = AllDamageUpgrade.s_dataOf.Invoke(null, new object[] { item });
                    object data = info != null ? AllDamageUpgrade.s_get.Invoke(info, new object[] { "" }) : null;
                    int forged = data != null ? (int)AllDamageUpgrade.s_level.GetValue(data) : 0;
                    int unlock = s_unlock.Value;
                    // Only weapons BlacksmithingExpanded worked below the unlock; Infuse decides
                    // the rest.
                    if (forged <= 0 || forged >= unlock) continue; // already has it (forged at or above the unlock)
                    AllDamageUpgrade.ReApply(item, data);
                    n++;
                }
                // done counts the weapons that actually got an element during this refresh.
                done = Added - before;
                {
                    if (n > 0) TuneupsPlugin.Log?.LogInfo("Elemental infusion follows your level " + why +
                        ": " + n + (n == 1 ? " weapon" : " weapons") + " you carry forged below Blacksmithing " + s_unlock.Value +
                        " written again" + (Active ? ", " + done + " with the extra element" : " without the extra element") + ".");
                    return n;
                }
            }

            // Writes the weapons that loaded before your character again, except those you carry
            // (written by Refresh).
            private static void Replay()
            {
                // Nothing queued and nothing dropped: no work and no log line.
                if (s_waiting.Count == 0 && s_notKept == 0) return;
                var waiting = s_waiting.ToArray();
                s_waiting.Clear();
                int logged = 0, n = 0, before = Added;
                Inventory inv = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
                var seen = new HashSet<ItemDrop.ItemData>();
                foreach (var entry in waiting)
                {
                    var item = entry.Key.Target as ItemDrop.ItemData;
                    var data = entry.Value.Target;
                    // Collected entries, missing shared data and duplicates are skipped without
                    // being counted.
                    if (item == null || data == null || item.m_shared == null || !seen.Add(item)) continue;
                    if (inv != null && inv.ContainsItem(item)) continue;   // written by the plain Refresh
                    AllDamageUpgrade.ReApply(item, data);
                    logged++;
                }
                // n is how many of these weapons got the element, taken from the Added difference.
                n = Added - before;
                if (logged > 0 || s_notKept > 0)
                    TuneupsPlugin.Log?.LogInfo("Elemental infusion follows your level: " + logged +
                        (logged == 1 ? " weapon" : " weapons") + " that loaded before your character (in chests and on stands near you) written again, " + n +
                        " with the extra element" + (s_notKept > 0 ? "; " + s_notKept + " more were not kept, they get it when they next load" : "") + ".");
                // Reset only after it has been reported, so dropped weapons are logged once.
                s_notKept = 0;
            }
        }
    }
}
