using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Tuneups
{
    // Bonus on upgrade for items without it: when you upgrade an item, BlacksmithingExpanded works
    // its bonus out again (for your Blacksmithing level at that moment and the new quality, with
    // its XP per upgrade) only for an item that already has it. With this on, an upgraded item
    // that BlacksmithingExpanded gave nothing gets its bonus for your level and the new quality,
    // full durability and BlacksmithingExpanded's XP per upgrade (when it is eligible). An upgrade
    // whose quality didn't go up (a failed Forge of Potential upgrade) gets nothing.
    //
    // Patches (Harmony; all gone on Unpatch):
    // * InventoryGui.DoCrafting, prefix/postfix: note the item your character upgrades (its
    //   quality, where it lay, the station, the inventory's items) and, after the game's code,
    //   find the upgraded item in the inventory and give it what it is owed.
    // * BlacksmithingExpanded's ApplyCraftingBonuses, prefix: note the items BlacksmithingExpanded
    //   itself handles during the upgrade (our own calls aren't noted).
    internal static partial class FoundryBlacksmithing
    {
        internal static class UpgradeBonus
        {
            internal const string Key = "Bonus on upgrade for items without it";

            internal const string Description = "When you upgrade an item, BlacksmithingExpanded"
                + " works its bonus out again (for your Blacksmithing level at that moment and the"
                + " new quality) and gives you its XP per upgrade, but only for an item that already"
                + " has its bonus. An item without it gets nothing on an upgrade: no bonus, no XP"
                + " and no Forged at Blacksmithing line in its tooltip, however often you upgrade"
                + " it. Items without the bonus are the Nord weapons, shields and Deep North armor"
                + " that came out of the Frost Foundry before Tuneups 1.1.0 (or with Blacksmithing at"
                + " the Frost Foundry off), and items made before BlacksmithingExpanded was"
                + " installed. With this on, an item you upgrade that BlacksmithingExpanded gives"
                + " nothing gets BlacksmithingExpanded's bonus for your Blacksmithing level at that"
                + " moment and the new quality, full durability, and the XP per upgrade from"
                + " BlacksmithingExpanded's settings (for the items BlacksmithingExpanded gives XP"
                + " for: weapons, shields, armor and capes, not tools), the same as"
                + " BlacksmithingExpanded does for an item that has its bonus. This counts at every"
                + " crafting station and at the Forge of Potential. At the Forge of Potential only"
                + " an upgrade that works counts: when it fails (the item comes back one quality"
                + " lower) or breaks the item, this gives nothing and no XP, and an item with the"
                + " bonus keeps it as it was (but an item without the bonus that comes back from a"
                + " failed upgrade gets it about a second later, without XP, from Bonus for your"
                + " items made without it when that is on). An item that has the bonus but that"
                + " BlacksmithingExpanded skips (after a failed Forge of Potential upgrade it still"
                + " counts the higher quality, so upgrading back to that quality is no upgrade to"
                + " it) gets the XP and its bonus checked too. Tools that have the bonus are left as"
                + " BlacksmithingExpanded leaves them (it never works their bonus out again on an"
                + " upgrade). An item never gets the bonus or the XP twice: when BlacksmithingExpanded gives them"
                + " itself, this does nothing. Items you don't upgrade are left alone (see"
                + " Bonus for your items made without it). Only switches on with"
                + " BlacksmithingExpanded 1.2.4's code (or code exactly like it). Off: as"
                + " BlacksmithingExpanded does it (no bonus and no XP for upgrading an item that has"
                + " no bonus; with Bonus for your items made without it on, the upgraded item still"
                + " gets the bonus from that setting about a second later, without XP). Can be"
                + " turned on and off while you play. Each player's own setting (for the items you"
                + " upgrade).";

            internal const string Name = "Bonus on upgrade for items without it";

            internal static ConfigEntry<bool> Setting;

            internal static bool Active { get; private set; }

            internal static int Given;     // items that got the bonus here
            internal static int Handled;   // items BlacksmithingExpanded gave the bonus and XP itself

            static bool s_patched;

            // Our own ApplyCraftingBonuses calls (not noted as BlacksmithingExpanded's own)
            static bool s_ours;

            internal sealed class Craft
            {
                public Player Me;
                public ItemDrop.ItemData Old;
                public int OldQuality;
                public Vector2i Pos;
                public string Item;
                public string Station;
                public bool Upgrader;
                public HashSet<ItemDrop.ItemData> Before;                 // what you had before the upgrade
                public readonly List<ItemDrop.ItemData> Touched = new List<ItemDrop.ItemData>();
            }

            static Craft s_now;  // the upgrade "DoCrafting" is in the middle of, or null

            static int s_logs;
            static int s_handledLogs;
            static int s_otherLogs;
            static int s_errors;

            // BlacksmithingExpanded's parts this uses besides the ones above: what it gives the
            // player's Blacksmithing XP with, the quality an item's bonus was worked out for, and
            // its XP per upgrade setting
            static MethodInfo s_craft;
            static MethodInfo s_giveXp;
            static FieldInfo s_lastQuality;
            static ConfigEntry<float> s_perUpgrade;

            internal static string State = "off: not set up yet";

            internal static ConfigEntry<bool> Bind(ConfigFile config)
            {
                return Setting = config.Bind("8 - BlacksmithingExpanded", Key, true, Description);
            }

            // The in-game toggle, applied as soon as it is changed: patches on the first switch on,
            // stays off when it can't find what it needs
            internal static void Apply(bool on)
            {
                try
                {
                    if (!on) { Active = false; State = "off: turned off in the settings"; s_now = null; return; }
                    if (!s_patched)
                    {
                        string why;
                        if (!Find(out why)) { State = "off: " + why; FileLog.Setup(TuneupsPlugin.Log, "Bonus on upgrade for items without it not used: " + why + "."); return; }
                        try
                        {
                            TuneupsPlugin.Harmony.Patch(s_craft, prefix: new HarmonyMethod(AccessTools.Method(typeof(FoundryBlacksmithing.UpgradeBonus), "BeforeCraft")),
                                postfix: new HarmonyMethod(AccessTools.Method(typeof(FoundryBlacksmithing.UpgradeBonus), "AfterCraft")) { priority = Priority.Last });
                            TuneupsPlugin.Harmony.Patch(FoundryBlacksmithing.s_apply,
                                prefix: new HarmonyMethod(AccessTools.Method(typeof(FoundryBlacksmithing.UpgradeBonus), "BeforeBseApply")));
                        }
                        catch
                        {
                            // leave everything as it was and try the next time
                            foreach (KeyValuePair<MethodInfo, string> part in new[] { new KeyValuePair<MethodInfo, string>(s_craft, "BeforeCraft"),
                                new KeyValuePair<MethodInfo, string>(s_craft, "AfterCraft"), new KeyValuePair<MethodInfo, string>(FoundryBlacksmithing.s_apply, "BeforeBseApply") })
                            {
                                try { if (part.Key != null) { TuneupsPlugin.Harmony.Unpatch(part.Key, AccessTools.Method(typeof(FoundryBlacksmithing.UpgradeBonus), part.Value)); } }
                                catch { }
                            }
                            throw;
                        }
                        s_patched = true;
                    }
                    Active = true;
                    State = "on";
                    // s_perUpgrade is set by Find before this line is reached, so it is never null
                    // here.
                    FileLog.Setup(TuneupsPlugin.Log, "Bonus on upgrade for items without it on: an item you upgrade (at any crafting station or the Forge of Potential) that BlacksmithingExpanded gives no bonus gets its bonus for your Blacksmithing level and the new quality, with BlacksmithingExpanded's XP per upgrade (" + s_perUpgrade.Value.ToString("0.##", CultureInfo.InvariantCulture) + ").");
                }
                catch (Exception e)
                {
                    Active = false;
                    State = "off: an error (" + e.Message + ")";
                    TuneupsPlugin.Log?.LogWarning("Bonus on upgrade for items without it: " + e.Message + "; BlacksmithingExpanded works as it does on its own.");
                }
            }

            // BlacksmithingExpanded's upgrade parts and XP per upgrade setting, plus that the
            // game's crafting code is what the patches below rely on
            internal static bool Find(out string why)
            {
                if (!FindBse(out why)) { return false; }
                Type bse = BlacksmithingFix.BseType();
                Type data = bse.GetNestedType("BlacksmithingItemData", BindingFlags.Public | BindingFlags.NonPublic);
                MethodInfo giveXp = AccessTools.DeclaredMethod(bse, "GiveBlacksmithingXP", new[] { typeof(Player), typeof(float) });
                FieldInfo lastKnown = data == null ? null : AccessTools.DeclaredField(data, "lastKnownQuality");
                if (giveXp == null || !giveXp.IsStatic || giveXp.ReturnType != typeof(void) || lastKnown == null || lastKnown.FieldType != typeof(int))
                { why = "BlacksmithingExpanded's upgrade code isn't the one this was made for"; return false; }
                // its bonus records the level and the quality it was worked out for
                string missing = Missing(FoundryBlacksmithing.s_apply, "stfld level", "stfld lastKnownQuality");
                if (missing != null) { why = "BlacksmithingExpanded works its bonus out in a way this wasn't made for (ApplyCraftingBonuses: " + missing + ")"; return false; }
                // its setting for the XP of an upgrade
                ConfigEntry<float> per = BseSetting<float>(bse, "cfg_XPPerUpgrade");
                if (per == null) { why = "BlacksmithingExpanded's XP per upgrade setting isn't set up"; return false; }
                // the game's crafting UI: the item being upgraded, and how it removes and adds it
                MethodInfo craft = AccessTools.DeclaredMethod(typeof(InventoryGui), "DoCrafting", new[] { typeof(Player) });
                if (craft == null || AccessTools.DeclaredField(typeof(InventoryGui), "m_craftUpgradeItem")?.FieldType != typeof(ItemDrop.ItemData))
                { why = "the game's crafting (InventoryGui.DoCrafting) isn't what this was made for"; return false; }
                // Finish relies on the game removing the old item and adding a new one; if it kept
                // the old one, Finish ends with "not done".
                missing = Missing(craft, "ldfld m_craftUpgradeItem", "call RemoveItem", "call AddItem", "ldfld m_upgrader");
                if (missing != null) { why = "the game upgrades items in a way this wasn't made for (DoCrafting: " + missing + ")"; return false; }
                s_giveXp = giveXp; s_lastQuality = lastKnown; s_perUpgrade = per;
                s_craft = craft;
                return true;
            }

            // The upgrade DoCrafting is in the middle of, or null
            internal static Craft Current { get { return s_now; } set { s_now = value; } }

            static void BeforeCraft(InventoryGui __instance, Player __0, ItemDrop.ItemData ___m_craftUpgradeItem)
            {
                // Cleared first so an upgrade left unfinished by an earlier error isn't carried
                // into this one.
                s_now = null;
                if (!Active || __instance == null) { return; }
                // Begin returns null for anyone but the local player, and AfterCraft then does
                // nothing.
                try { s_now = Begin(__0, ___m_craftUpgradeItem); }
                catch (Exception e) { s_now = null; Failed(e); }
            }

            // What your character is upgrading now, before the game's code runs: the item, its
            // quality and where it lay, the station, and what the inventory has now; null when it
            // is not your own character or there is no item to upgrade
            internal static Craft Begin(Player crafter, ItemDrop.ItemData up)
            {
                // DoCrafting can be called with any Player; only the local one is handled.
                Player me = Player.m_localPlayer;                        // only this game's player
                if (me == null || crafter != me || up == null || up.m_shared == null) { return null; }
                CraftingStation at = me.GetCurrentCraftingStation();
                bool there = at != null;
                string sp = there ? FoundryBlacksmithing.PrefabName(at.gameObject) : "";
                return new Craft { Me = me, Old = up, OldQuality = up.m_quality, Pos = up.m_gridPos, Item = up.m_shared.m_name,
                    Upgrader = there && at.m_upgrader, Station = there ? (at.m_name + (sp.Length > 0 ? " (" + sp + ")" : "")) : "no station",
                    Before = new HashSet<ItemDrop.ItemData>(me.GetInventory().GetAllItems()) };
            }

            // BlacksmithingExpanded works out the bonus of an item during the upgrade: note it
            static void BeforeBseApply(ItemDrop.ItemData __0)
            {
                // Our own calls set s_ours, so only BlacksmithingExpanded's own bonus work is
                // noted as Touched.
                if (s_now != null && !s_ours && __0 != null) { s_now.Touched.Add(__0); }
            }

            static void AfterCraft()
            {
                Craft c = s_now;
                // Cleared before Finish so that ApplyCraftingBonuses calls made after this upgrade
                // aren't noted for it.
                s_now = null;
                if (c == null || !Active) { return; }
                try { Finish(c); }
                catch (Exception e) { Failed(e); }
            }

            // The end of an upgrade: find the upgraded item, and give it the bonus and XP when
            // BlacksmithingExpanded gave it nothing; returns what came of it
            internal static string Finish(Craft c)
            {
                Inventory inv = c.Me.GetInventory();
                // The old instance is still in the inventory, so the game didn't carry out the
                // upgrade.
                if (inv == null || inv.ContainsItem(c.Old)) { return "not done"; }  // the game kept the item as it was: nothing to do
                ItemDrop.ItemData up = null;
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                {
                    if (it != null && it.m_shared != null && !c.Before.Contains(it) && it.m_shared.m_name == c.Item)
                    {
                        // An item that wasn't there before and has the same name; one in the old
                        // grid slot wins over the others.
                        if (up == null || (it.m_gridPos.x == c.Pos.x && it.m_gridPos.y == c.Pos.y)) { up = it; }  // where the old one lay, or else any
                    }
                }
                string who = "Bonus on upgrade for items without it (" + (c.Upgrader ? "Forge of Potential" : "upgrade") + "): " + c.Item;
                string others = Others(c, up);
                if (up == null)
                {
                    // The upgraded item is not in the inventory (broken, or dropped because the
                    // inventory was full): nothing given
                    if (s_otherLogs++ < 20) { TuneupsPlugin.Log?.LogInfo(who + " (quality " + c.OldQuality + ", at " + c.Station + ") is not in your inventory after the upgrade" + (c.Upgrader ? " (the Forge of Potential broke it, or" : " (") + " the game dropped it because your inventory was full); nothing given here" + others + "."); }
                    return "gone";
                }
                int quality = up.m_quality;
                object data = DataOf(up);
                int level = data == null ? 0 : (int)s_dataLevel.GetValue(data);              // what BlacksmithingExpanded's bonus is worked out for
                int lastKnown = data == null ? 0 : (int)s_lastQuality.GetValue(data);    // the quality the bonus is worked out for
                bool tookIt = c.Touched.Contains(up);                  // BlacksmithingExpanded worked its bonus out during the upgrade
                string where = " (quality " + c.OldQuality + " -> " + quality + ", at " + c.Station + ")";
                // Equal quality also counts as failed, so nothing is given when the quality stays
                // the same.
                if (quality <= c.OldQuality)
                {
                    // The quality didn't go up (a failed Forge of Potential upgrade): nothing is
                    // given and no XP
                    if (s_otherLogs++ < 20) { TuneupsPlugin.Log?.LogInfo(who + " came out at quality " + quality + " (was " + c.OldQuality + ", at " + c.Station + "): the upgrade failed, so nothing is given and no XP; " + (tookIt && level > 0 ? "BlacksmithingExpanded's crafting postfix took it for a new item and gave it its crafting bonus at Blacksmithing " + level : level > 0 ? "it keeps BlacksmithingExpanded's bonus as it was (Blacksmithing " + level + ", worked out for quality " + lastKnown + ")" : "it still has no BlacksmithingExpanded bonus") + others + "."); }
                    return "failed";
                }
                // BlacksmithingExpanded handled it only when it worked the bonus out during the
                // upgrade and the bonus is now for the new quality.
                if (tookIt && level > 0 && lastKnown == quality)
                {
                    Handled++;
                    if (s_handledLogs++ < 10) { TuneupsPlugin.Log?.LogInfo(who + where + ": BlacksmithingExpanded gave it its bonus itself (Blacksmithing " + level + ", quality " + quality + ") and its XP; nothing to do" + others + "."); }
                    return "handled";
                }
                // An item with the bonus that BlacksmithingExpanded doesn't count as eligible (a
                // tool) is left as BlacksmithingExpanded leaves it
                if (level > 0 && !Eligible(up))
                {
                    if (s_otherLogs++ < 20) { TuneupsPlugin.Log?.LogInfo(who + where + ": has BlacksmithingExpanded's bonus (Blacksmithing " + level + ", worked out for quality " + lastKnown + "), and BlacksmithingExpanded leaves items of this kind as they are on an upgrade; left as it is" + others + "."); }
                    return "kept";
                }
                int playerLevel = (int)FoundryBlacksmithing.s_level.Invoke(null, new object[] { c.Me });
                // No XP when BlacksmithingExpanded already worked the item out during the upgrade,
                // since it may have given XP then.
                bool giveXp = !tookIt && Eligible(up);
                float xp = giveXp ? s_perUpgrade.Value : 0;
                if (giveXp) { s_giveXp.Invoke(null, new object[] { c.Me, xp }); }
                // Set around our call so BeforeBseApply doesn't note this call as
                // BlacksmithingExpanded's own.
                s_ours = true;
                // finally clears s_ours even when the call throws, so later calls are still noted.
                try { FoundryBlacksmithing.s_apply.Invoke(null, new object[] { up, Math.Max(playerLevel, 1) }); }
                finally { s_ours = false; }
                // the outcome: the level and quality the bonus is worked out for now
                object after = DataOf(up);
                int done = after == null ? 0 : (int)s_dataLevel.GetValue(after);                  // what the bonus is worked out for now
                int doneQuality = after == null ? 0 : (int)s_lastQuality.GetValue(after);   // the quality it is worked out for now
                // An item without a bonus before counts as given; one with a bonus counts only
                // when the level or quality changed.
                bool gave = level <= 0 || done != level || doneQuality != lastKnown;  // anything changed
                // GetValue returns an object, so the pattern tests and unboxes it as a float.
                if (done > 0 && FoundryBlacksmithing.s_maxDurability.GetValue(after) is float maxDurability
                    && maxDurability > 0)
                { up.m_durability = up.GetMaxDurability(); }           // as crafting/upgrading gives it
                string how = tookIt ? "BlacksmithingExpanded tried but gave nothing (your Blacksmithing " + playerLevel + ")"
                    : level > 0 ? "BlacksmithingExpanded skipped it (its bonus was worked out for quality " + lastKnown + (lastKnown >= quality ? ": after a failed Forge of Potential upgrade it still counts the higher quality, so this is no upgrade to it)" : ")")
                    : "BlacksmithingExpanded gave it nothing (on an upgrade it only works the bonus out again for items that already have it)";
                // Given counts only items that have a bonus afterwards and changed.
                if (done > 0 && gave) { Given++; }
                if (s_logs++ < 30) { TuneupsPlugin.Log?.LogInfo(who + where + ": " + how + "; " + (done <= 0 ? "BlacksmithingExpanded gives it no bonus (its own item rules)" : gave ? "given its bonus at Blacksmithing " + done + " (quality " + quality + ")" : "its bonus is already the one for quality " + quality + " at Blacksmithing " + done) + ", durability " + Durability(up) + ", " + (giveXp ? "upgrade XP " + xp.ToString("0.##", CultureInfo.InvariantCulture) : tookIt ? "BlacksmithingExpanded gave the XP" : "no XP (BlacksmithingExpanded gives none for this kind of item)") + others + "."); }
                return done > 0 ? "given" : "no bonus";
            }

            // Other items BlacksmithingExpanded's crafting postfix gave its bonus to during the
            // upgrade: mentioned in the log lines
            static string Others(Craft c, ItemDrop.ItemData now)
            {
                List<string> li = new List<string>();
                foreach (ItemDrop.ItemData it in c.Touched)
                {
                    if (it != null && it != now && it.m_shared != null) { li.Add(it.m_shared.m_name + " (quality " + it.m_quality + ")"); }
                }
                return li.Count == 0 ? "" : "; BlacksmithingExpanded's crafting postfix gave its crafting bonus to another item you carry that had none, taking it for a new item: " + string.Join(", ", li.ToArray());
            }

            static void Failed(Exception e)
            {
                if (s_errors++ < 3) { TuneupsPlugin.Log?.LogWarning("Bonus on upgrade for items without it: " + (e.InnerException ?? e).Message + "; that item stays as BlacksmithingExpanded left it."); }
            }
        }

        // Items you made (or with no maker recorded) without BlacksmithingExpanded's bonus get it
        // for your Blacksmithing level and their quality: after your character has loaded and
        // about a second after something comes into your inventory. Once per item, no XP.
        internal static class CatchUp
        {
            internal const string Key = "Bonus for your items made without it";

            internal const string Description = "Gives BlacksmithingExpanded's bonus to your items"
                + " that don't have it: the Nord weapons, shields and Deep North armor you took"
                + " out of the Frost Foundry before Tuneups 1.1.0 (or with Blacksmithing at the"
                + " Frost Foundry off), and items you made before BlacksmithingExpanded was"
                + " installed. Such an item has no Forged at Blacksmithing line in its tooltip,"
                + " and BlacksmithingExpanded never gives it one later (not even on an upgrade,"
                + " unless Bonus on upgrade for items without it is on). With this on, each item"
                + " you carry that has no bonus gets the bonus for your Blacksmithing level now"
                + " and the item's quality, when your character has loaded and when the item"
                + " comes into your inventory (from a chest, the ground or an item stand; about"
                + " a second later). That includes an item you have just upgraded that"
                + " BlacksmithingExpanded gave nothing: one that came back from a failed Forge of"
                + " Potential upgrade without the bonus, and any upgraded item without it while"
                + " Bonus on upgrade for items without it is off; it gets the bonus about a second"
                + " later, without XP."
                + " It is the bonus BlacksmithingExpanded gives when you craft an item, and its own"
                + " rules decide which items get one: items that don't stack and have durability"
                + " (weapons, shields, armor, capes, tools and the like), as its YAML item list"
                + " allows, and items without durability only with its Allow non-repairable items"
                + " on. Your item's durability stays as it is, and there is no XP: nothing is"
                + " crafted. It is given once and saved with the item, as BlacksmithingExpanded's"
                + " own bonus is, so this changes your saved items for good: as it is on by"
                + " default, the first time your character loads after you install this version,"
                + " every item you carry that you made (or that has no maker) and has no bonus"
                + " gets it and keeps it, and turning this off later doesn't take it away. Only"
                + " items you made, or with no maker recorded (no Crafted by in the tooltip),"
                + " get it. Items made"
                + " by another player (Crafted by with their name) are left alone: their bonus"
                + " should be for that player's Blacksmithing level, which your game doesn't"
                + " know. They get it in that player's game with this on, or from you when you"
                + " upgrade one (an upgraded item counts as made by you; Bonus on upgrade for"
                + " items without it). The Frost Foundry records as maker the player whose game"
                + " runs the foundry at that moment, which may be the other player's game when"
                + " you play together. Items that have the bonus are never touched, and items in"
                + " chests only when you take them out. Only switches on with BlacksmithingExpanded 1.2.4's code (or code"
                + " exactly like it). Off: as BlacksmithingExpanded does it (an item without the"
                + " bonus never gets one). Can be turned on and off while you play; turning it"
                + " on gives the items you carry the bonus at once. Each player's own setting"
                + " (for the items in your inventory).";

            internal const string Name = "Bonus for your items made without it";

            /// <summary>
            /// Run also requires half a second since the last add, so a run of adds is handled
            /// once.
            /// </summary>
            internal const float Delay = 1f;   // seconds after the last item came in, before looking through them

            internal const float Beat = 3f;    // at most one run started per this many seconds

            internal static ConfigEntry<bool> Setting;

            internal static bool Active { get; private set; }

            internal static int Given;

            internal static bool Pending { get { return s_dirty; } }

            static bool s_patched;

            static System.Reflection.MethodInfo s_load;                    // Player.Load: your character is loaded

            internal static ConfigEntry<bool> Bind(ConfigFile config)
            {
                return Setting = config.Bind("8 - BlacksmithingExpanded", Key, true, Description);
            }

            // The in-game toggle, applied as soon as it is changed: patches on the first switch on,
            // stays off when it can't find what it needs; turning it on in a game looks through
            // what you carry at once
            internal static void Apply(bool on)
            {
                try
                {
                    // Turning off stops the delayed run: Later's loop checks both s_dirty and
                    // Active.
                    if (!on) { Active = false; State = "off: turned off in the settings"; s_dirty = false; return; }
                    if (!s_patched)
                    {
                        string why;
                        if (!Find(out why)) { State = "off: " + why; FileLog.Setup(TuneupsPlugin.Log, "Bonus for your items made without it not used: " + why + "."); return; }
                        List<MethodInfo> patched = new List<MethodInfo>();
                        try
                        {
                            TuneupsPlugin.Harmony.Patch(s_load, postfix: new HarmonyMethod(AccessTools.Method(typeof(FoundryBlacksmithing.CatchUp), "AfterPlayerLoad")));
                            patched.Add(s_load);
                            foreach (MethodInfo add in s_adds)
                            {
                                TuneupsPlugin.Harmony.Patch(add, postfix: new HarmonyMethod(AccessTools.Method(typeof(FoundryBlacksmithing.CatchUp), "AfterAdd")));
                                patched.Add(add);
                            }
                        }
                        catch
                        {
                            foreach (MethodInfo m in patched)
                            {
                                // Each method's own postfix is removed: AfterPlayerLoad from Load,
                                // AfterAdd from the AddItem overloads.
                                try { TuneupsPlugin.Harmony.Unpatch(m, AccessTools.Method(typeof(FoundryBlacksmithing.CatchUp), m == s_load ? "AfterPlayerLoad" : "AfterAdd")); }
                                catch { }
                            }
                            throw;
                        }
                        s_patched = true;
                    }
                    bool was = Active;
                    Active = true;
                    State = "on";
                    FileLog.Setup(TuneupsPlugin.Log, "Bonus for your items made without it on: items you made (or with no maker recorded) that have no BlacksmithingExpanded bonus get it for your Blacksmithing level and their quality when your character has loaded and when they come into your inventory (no XP); items made by others are left as they are.");
                    // Only a change from off to on with a character loaded looks through the
                    // inventory; at startup Player.Load does it instead.
                    if (!was && Player.m_localPlayer != null) { Sweep(Player.m_localPlayer, "turned on"); }
                }
                catch (Exception e)
                {
                    Active = false;
                    State = "off: an error (" + e.Message + ")";
                    TuneupsPlugin.Log?.LogWarning("Bonus for your items made without it: " + e.Message + "; items without BlacksmithingExpanded's bonus stay without it.");
                }
            }

            internal static bool Find(out string why)
            {
                if (!FindBse(out why)) { return false; }
                MethodInfo load = AccessTools.DeclaredMethod(typeof(Player), "Load", new[] { typeof(ZPackage) });
                if (load == null)
                { why = "the game's character load (Player.Load) isn't what this was made for"; return false; }
                // the inventory's add paths
                List<MethodInfo> fromAdds = new List<MethodInfo>();
                foreach (Type[] overload in new[] { new[] { typeof(ItemDrop.ItemData) }, new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) },
                        new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) } })
                {
                    MethodInfo add = AccessTools.DeclaredMethod(typeof(Inventory), "AddItem", overload);
                    // Any of the three overloads that exists is patched; at least one is needed.
                    if (add != null && add.ReturnType == typeof(bool)) { fromAdds.Add(add); }
                }
                if (fromAdds.Count == 0)
                { why = "the game's inventory add (Inventory.AddItem) isn't what this was made for"; return false; }
                s_load = load;
                s_adds.Clear(); s_adds.AddRange(fromAdds);
                return true;
            }

            static readonly List<MethodInfo> s_adds = new List<MethodInfo>();

            // your character is loaded: look through what it carries
            static void AfterPlayerLoad(Player __instance)
            {
                if (!Active || __instance == null || __instance != Player.m_localPlayer) { return; }
                try { Sweep(__instance, "your character has loaded"); }
                catch (Exception e) { Failed(e); }
            }

            // something was added to your inventory: note it, and start a delayed run (at most one
            // started per Beat)
            static float s_beat = -1000f;
            static void AfterAdd(Inventory __instance, bool __result)
            {
                if (!Active || !__result || __instance == null) { return; }
                try
                {
                    Player me = Player.m_localPlayer;
                    if (me == null || __instance != me.GetInventory()) { return; }
                    Note(Time.time);
                    // A new coroutine starts only when none has started in the last Beat seconds;
                    // a running one keeps going while s_dirty is set.
                    if (Time.time - s_beat > Beat && me.isActiveAndEnabled && me.StartCoroutine(Later(me)) != null) { s_beat = Time.time; }
                }
                catch (Exception e) { Failed(e); }
            }

            static bool s_dirty;
            static float s_dirtyAt;

            internal static void Note(float now) { s_dirty = true; s_dirtyAt = now; }

            static System.Collections.IEnumerator Later(Player me)
            {
                while (s_dirty && Active)
                {
                    yield return new WaitForSeconds(Delay);
                    // Moved forward on each pass so no second coroutine starts while this one is
                    // still running.
                    s_beat = Time.time;
                    if (me == null || me != Player.m_localPlayer) { break; }
                    try { Run(me, Time.time); }
                    catch (Exception e) { Failed(e); s_dirty = false; }
                }
                // Reset on exit so the next add can start a new run at once.
                s_beat = -1000f;
            }

            // Look through the inventory's items when something came in and the adds have settled
            internal static int Run(Player me, float now)
            {
                if (!s_dirty || now - s_dirtyAt < 0.5f) { return 0; }
                s_dirty = false;
                Inventory inv = me != null ? me.GetInventory() : null;
                if (inv == null) { return 0; }
                int n = 0;
                // ToArray takes a copy so the loop isn't disturbed if the inventory changes while
                // bonuses are applied.
                foreach (ItemDrop.ItemData it in inv.GetAllItems().ToArray())
                {
                    if (Try(me, it, "came into your inventory") == 1) { n++; }
                }
                return n;
            }

            // Every item your character is carrying, with one line for the log
            internal static int Sweep(Player me, string why)
            {
                int given = 0, others = 0, nobonus = 0;
                foreach (ItemDrop.ItemData it in me.GetInventory().GetAllItems().ToArray())
                {
                    int r = Try(me, it, "in your inventory");
                    if (r == 1) { given++; } else if (r == 2) { others++; } else if (r == 3) { nobonus++; }
                }
                TuneupsPlugin.Log?.LogInfo("Bonus for your items made without it " + why + ": " + given + (given == 1 ? " item" : " items") + " you carry given BlacksmithingExpanded's bonus" + (others > 0 ? ", " + others + " made by others left as they are" : "") + (nobonus > 0 ? ", " + nobonus + " BlacksmithingExpanded gives no bonus" : "") + ".");
                return given;
            }

            // One item: 0 nothing to do, 1 given its bonus, 2 made by another player, 3 no bonus
            // from BlacksmithingExpanded
            internal static int Try(Player me, ItemDrop.ItemData item, string how)
            {
                // Stackable items are skipped, and so is any item already looked at, whatever came
                // of it.
                if (item == null || item.m_shared == null || item.m_shared.m_maxStackSize > 1 || s_done.TryGetValue(item, out var seen))
                { return 0; }
                long myId = me.GetPlayerID();
                // A player ID of 0 would match items with no maker recorded as "made by you", so
                // nothing is done until there is an ID.
                if (myId == 0) { return 0; }
                // already has the bonus
                if (FoundryBlacksmithing.ForgedAt(item) > 0) { Done(item); return 0; }
                string iname = item.m_shared.m_name;
                // A crafter ID of 0 means no maker is recorded; such items are treated as the
                // player's own.
                if (item.m_crafterID != 0 && item.m_crafterID != myId)
                {
                    Done(item);
                    LeftOthers++;
                    // one log line per item name and maker
                    if (s_seen.Add("other|" + iname + "|" + item.m_crafterID))
                    { if (s_skipLogs++ < 20) { TuneupsPlugin.Log?.LogInfo("Bonus for your items made without it: " + iname + " (quality " + item.m_quality + ") was made by " + (string.IsNullOrEmpty(item.m_crafterName) ? "another player" : item.m_crafterName) + " and has no BlacksmithingExpanded bonus; left as it is (its bonus should be for that player's Blacksmithing level, which your game doesn't know)."); } }
                    return 2;
                }
                // your item (or one with no maker) without the bonus: BlacksmithingExpanded's own
                // ApplyCraftingBonuses decides whether it gets one
                int level = (int)s_level.Invoke(null, new object[] { me });
                s_apply.Invoke(null, new object[] { item, Math.Max(level, 1) });
                // Marked as done even when no bonus was given, so ApplyCraftingBonuses runs once
                // per item instance.
                Done(item);
                int got = ForgedAt(item);
                if (got <= 0)
                {
                    // one log line per item name
                    if (s_seen.Add("none|" + iname))
                    { if (s_skipLogs++ < 20) { TuneupsPlugin.Log?.LogInfo("Bonus for your items made without it: " + iname + " (quality " + item.m_quality + ") " + how + ": BlacksmithingExpanded gives it no bonus (its own item rules); left as it is."); } }
                    return 3;
                }
                Given++;
                if (s_logs++ < 40) { TuneupsPlugin.Log?.LogInfo("Bonus for your items made without it (catch-up): " + iname + " (quality " + item.m_quality + ", " + (item.m_crafterID == 0 ? "no maker recorded" : "made by you") + ") " + how + " had no BlacksmithingExpanded bonus (BlacksmithingExpanded gives it only when an item is crafted, or upgraded while it has it): given its bonus at Blacksmithing " + got + " (quality " + item.m_quality + "), durability " + Durability(item) + ", no XP."); }
                return 1;
            }

            // The items already looked at (held weakly: they go with the game's instances)
            static readonly ConditionalWeakTable<ItemDrop.ItemData, object> s_done = new ConditionalWeakTable<ItemDrop.ItemData, object>();

            static readonly object s_mark = new object();

            static readonly HashSet<string> s_seen = new HashSet<string>();

            internal static int LeftOthers;

            static int s_logs;

            static int s_skipLogs;

            static int s_errors;

            static void Done(ItemDrop.ItemData item)
            {
                // Remove then Add, since ConditionalWeakTable.Add throws for a key that is already
                // in the table.
                s_done.Remove(item);
                s_done.Add(item, s_mark);
            }

            internal static string State = "off: not set up yet";

            static void Failed(Exception e)
            {
                if (s_errors++ < 3) { TuneupsPlugin.Log?.LogWarning("Bonus for your items made without it: " + (e.InnerException ?? e).Message + "; that item stays without BlacksmithingExpanded's bonus for now."); }
            }
        }
    }
}
