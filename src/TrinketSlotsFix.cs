/*
 * Lets a player wear several trinkets at once by patching the game's equipment code with Harmony.
 * The game's own trinket slot keeps the trinket put on last. BeforeEquip moves the trinket it held
 * into a per-character Worn list. The other patches make those extras count as equipped, add their
 * bonuses, set pieces and always-on effects, wear their durability down, and take them off when
 * the slot count drops or all items are unequipped. Apply is the entry point: it clamps the slot
 * count, then calls TurnOn (reflection lookups in Find, then the transpiler before the other
 * patches) or TurnOff (trim the extras, then remove every recorded patch), and State keeps a
 * readable status.
 */
namespace Tuneups
{
    using BepInEx.Configuration;
    using HarmonyLib;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Reflection.Emit;
    using System.Runtime.CompilerServices;
    using UnityEngine;

    /// <summary>
    /// All of this state is static, so Slots, Active and the installed patches hold for the whole
    /// process; only the extras worn are kept per character, in s_worn.
    /// </summary>
    static class TrinketSlotsFix
    {
        /// <summary>
        /// Default for the setting; the settings range and Apply both keep the count between 1 and
        /// MostSlots.
        /// </summary>
        internal const int DefaultSlots = 3;
        internal const int MostSlots = 5;
        internal const string Section = "3 - Trinkets";
        internal const string Key = "Trinket slots";
        internal const string Description =
            "How many trinkets you can wear at once. Putting on another when all are worn takes off the one "
            + "you've worn longest. Two copies of the same trinket can't be worn together: putting on the second "
            + "takes the first one off. Every worn trinket counts: when the adrenaline bar is full, every worn "
            + "trinket's full-adrenaline effect goes off, and their other effects all apply. The bar itself is as "
            + "long as the one of the worn trinket with the most max adrenaline, as in the game with a single "
            + "trinket (Max adrenaline adds up makes it the sum of them all). Only the one you put on last shows on "
            + "your character (with AzuExtendedPlayerInventory every worn trinket also gets a slot of its own: see "
            + "Extra trinkets in their own slots). Lowering this takes the extra trinkets off. 1 = one trinket, as "
            + "in the game. Can be changed while you play. Each player's own setting.";
        /// <summary>
        /// Starts with "off", so TurnOff keeps it as it is when it is passed as the reason.
        /// </summary>
        const string OneSlot = "off: set to 1 in the settings (one trinket, as in the game)";

        internal const string AddsUpKey = "Max adrenaline adds up";
        internal const string AddsUpDescription =
            "With more than one trinket worn (Trinket slots above 1). Off: the adrenaline bar is as long as the one "
            + "of the worn trinket with the most max adrenaline, as in the game with a single trinket, and fills as "
            + "fast; when it's full, every worn trinket's full-adrenaline effect goes off. Which trinket you put on "
            + "last doesn't matter, so the bar doesn't change length when you swap the order. If you had more "
            + "adrenaline than the shorter bar holds (when this is turned off, or a trinket comes off), it is cut to "
            + "a full bar: the bar never shows over-full, and the cut itself doesn't set the full-adrenaline "
            + "effects off. On: every worn trinket's max adrenaline adds up, so the bar is longer and takes longer "
            + "to fill (as Tuneups did before 1.1.6). Other gear that gives max adrenaline counts as in the game "
            + "either way. Can be changed while you play. Each player's own setting.";
        /// <summary>
        /// Null until Bind runs; AddExtraBonuses treats null as off.
        /// </summary>
        internal static ConfigEntry<bool> AddsUp;

        /// <summary>
        /// Counts the game's own slot, so the Worn list holds at most Slots - 1 extras; only Apply
        /// and TurnOff change it.
        /// </summary>
        internal static int Slots
        {
            get;
            private set;
        } = 1;

        /// <summary>
        /// True only after TurnOn has found every game member and installed all of its patches.
        /// </summary>
        internal static bool Active
        {
            get;
            private set;
        }

        /// <summary>
        /// Always begins with "on" or "off", followed by a reason.
        /// </summary>
        internal static string State = "off: not set up yet";

        /// <summary>
        /// A weak table, so a character's Worn goes away with the character; entries are created
        /// only in BeforeEquip.
        /// </summary>
        static readonly ConditionalWeakTable<Humanoid, Worn> s_worn = new ConditionalWeakTable<Humanoid, Worn>();
        /// <summary>
        /// Each original method with the method of this class patched onto it, so UnpatchAll
        /// removes these patches and no other mod's.
        /// </summary>
        static readonly List<KeyValuePair<MethodBase, MethodInfo>> s_patched = new List<KeyValuePair<MethodBase, MethodInfo>>();

        /// <summary>
        /// Set by Find before TurnOn installs any patch; the patches read them without null checks,
        /// except s_unequipDeathDrop, which may stay null.
        /// </summary>
        static FieldInfo s_slotField, s_bonusValuesField, s_bonusFieldsField;
        /// <summary>
        /// The game's list of bonus source fields, read on first use in AddExtraBonuses and kept
        /// after that.
        /// </summary>
        static FieldInfo[] s_bonusFields;
        static Action<Humanoid> s_setupEquipment;
        static Action<Humanoid, ItemDrop.ItemData, float> s_wear;
        static MethodInfo s_isItemEquiped, s_equipItem, s_unequipItem, s_unequipAll, s_unequipDeathDrop;
        static MethodInfo s_statusEffects, s_updateEquipment, s_updateBonuses, s_setCount;
        /// <summary>
        /// s_effectsHooked is set by HookExtraEffects while Harmony applies the transpiler; the two
        /// error flags make each kind of failure log once.
        /// </summary>
        static bool s_effectsHooked, s_bonusErrorLogged, s_wearErrorLogged;

        // The index of the game's max adrenaline among its equipment bonuses
        // (Player.s_equipmentModifierSourceFields); -2: not looked up yet.
        static int s_maxAdrenaline = -2;

        /// <summary>
        /// Null when the field can't be found; OneBar then skips cutting adrenaline down to the
        /// bar.
        /// </summary>
        static readonly AccessTools.FieldRef<Player, float> s_adrenaline = MakeAdrenaline();

        static AccessTools.FieldRef<Player, float> MakeAdrenaline()
        {
            try
            {
                return AccessTools.FieldRefAccess<Player, float>("m_adrenaline");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Registers both settings and returns the slot count entry. Turning Max adrenaline adds up
        /// on or off sets s_barForce, so OneBar logs the bar again even when the worn trinkets are
        /// the same.
        /// </summary>
        internal static ConfigEntry<int> Bind(ConfigFile config)
        {
            AddsUp = config.Bind(Section, AddsUpKey, false, AddsUpDescription);
            AddsUp.SettingChanged += delegate
            {
                s_barForce = true;
                TuneupsPlugin.Log?.LogInfo(AddsUpKey + (AddsUp.Value
                    ? " on: the worn trinkets' max adrenaline adds up (a longer bar)."
                    : " off: the adrenaline bar is as long as the worn trinket with the most max adrenaline, as in the game."));
            };
            return config.Bind(Section, Key, DefaultSlots,
                new ConfigDescription(Description, new AcceptableValueRange<int>(1, MostSlots)));
        }

        /// <summary>
        /// Clamps the wanted count: for example 7 becomes 5 and 0 becomes 1. Above 1 it turns the
        /// fix on, or logs the new count if the fix is already on; at 1 it turns the fix off. Any
        /// exception leaves the game's single slot and a State that names the error.
        /// </summary>
        internal static void Apply(int wanted)
        {
            try
            {
                int previous = Slots;
                Slots = Math.Max(1, Math.Min(MostSlots, wanted));
                if (Slots > 1)
                {
                    // TurnOn can fail and leave Active false, so Active is checked again before
                    // trimming.
                    if (!Active) TurnOn();
                    else if (Slots != previous)
                        FileLog.Setup(TuneupsPlugin.Log, "Trinket slots fix: up to " + Slots + " trinkets at once.");
                    if (Active)
                    {
                        // Extra trinkets that don't fit (the slot count was lowered while several were worn).
                        TrimLocalPlayer();
                        SetOnState();
                    }
                }
                else if (Active) TurnOff(OneSlot);
                else State = OneSlot;
            }
            catch (Exception e)
            {
                TuneupsPlugin.Log?.LogWarning("Trinket slots fix: " + e.Message + "; trinkets are left as in the game.");
                try
                {
                    // Patches may already be installed even when Active is still false (TurnOn
                    // threw partway), so both are checked before undoing them.
                    if (Active || s_patched.Count > 0) TurnOff("an error");
                }
                catch
                {
                }
                Active = false;
                State = "off: an error (" + e.Message + ")";
            }
        }

        static void SetOnState()
        {
            // HookExtraEffects can run again after TurnOn when the same game method is patched
            // again; if the place isn't found then, the fix stays on without the extras' always-on
            // effects, and this text says so.
            State = s_effectsHooked
                ? "on (up to " + Slots + " at once)"
                : "on (up to " + Slots + " at once), but the extra trinkets' always-on effects are missing: another mod changed the game's code there";
        }

        /// <summary>
        /// Order matters: the transpiler goes first, because without it the extras' always-on
        /// effects would be missing; if it didn't take, nothing else is patched.
        /// </summary>
        static void TurnOn()
        {
            string why;
            if (!Find(out why))
            {
                State = "off: " + why;
                TuneupsPlugin.Log?.LogWarning("Trinket slots fix not used: "
                    + why + ". One trinket, as in the game.");
                return;
            }
            Harmony h = TuneupsPlugin.Harmony;
            // Cleared first because only the transpiler, run inside Patch, sets it to true.
            s_effectsHooked = false;
            Patch(h, s_statusEffects, null, null, "HookExtraEffects");
            if (!s_effectsHooked)
            {
                // The extra trinkets' always-on effects aren't applied without this.
                UnpatchAll();
                State = "off: the game's code for equipment effects isn't the one this fix was made for";
                TuneupsPlugin.Log?.LogWarning("Trinket slots fix not used: the game's code for equipment "
                    + "effects isn't the one this fix was made for. One trinket, as in the game.");
                return;
            }
            Patch(h, s_isItemEquiped, null, nameof(CountExtras));
            Patch(h, s_equipItem, nameof(BeforeEquip));
            Patch(h, s_equipItem, null, nameof(AfterEquip));
            Patch(h, s_unequipItem, nameof(BeforeUnequip));
            Patch(h, s_unequipItem, null, nameof(AfterUnequip));
            Patch(h, s_unequipAll, nameof(TakeOffExtras));
            // The only optional method; Find doesn't require it.
            if (s_unequipDeathDrop != null)
                Patch(h, s_unequipDeathDrop, nameof(TakeOffExtras));
            Patch(h, s_updateEquipment, null, nameof(WearAndTidy));
            Patch(h, s_updateBonuses, null, nameof(AddExtraBonuses));
            Patch(h, s_setCount, null, nameof(CountExtrasInSet));
            Active = true;
            FileLog.Setup(TuneupsPlugin.Log, "Trinket slots fix on: up to " + Slots + " trinkets at once.");
        }

        // Takes the extra trinkets off the player and restores the game's single slot.
        static void TurnOff(string why)
        {
            // Slots is set to 1 before trimming so that TrimLocalPlayer keeps no extras. The
            // patches are removed only afterwards, so the unequip patches still run while the
            // extras come off.
            try
            {
                Slots = 1;
                TrimLocalPlayer();
            }
            catch (Exception e)
            {
                TuneupsPlugin.Log?.LogWarning("Trinket slots fix: taking the extra trinkets off failed: " + e.Message);
            }
            UnpatchAll();
            Active = false;
            // A reason such as "an error" becomes "off: an error"; OneSlot already starts with
            // "off" and is kept as it is.
            State = why.StartsWith("off") ? why : "off: " + why;
            FileLog.Setup(TuneupsPlugin.Log, "Trinket slots fix " + State + ".");
        }

        /// <summary>
        /// The first non-null name is looked up among this class's methods and used in the role it
        /// was given; each call installs a single prefix, postfix or transpiler. The pair is
        /// recorded before patching so that a failed patch is still undone.
        /// </summary>
        static void Patch(Harmony h, MethodBase original, string prefix = null, string postfix = null,
            string transpiler = null)
        {
            string name = prefix ?? postfix ?? transpiler;
            MethodInfo mine = AccessTools.Method(typeof(TrinketSlotsFix), name);
            s_patched.Add(new KeyValuePair<MethodBase, MethodInfo>(original, mine));
            h.Patch(original,
                prefix != null ? new HarmonyMethod(mine) : null,
                postfix != null ? new HarmonyMethod(mine) : null,
                transpiler != null ? new HarmonyMethod(mine) : null);
        }

        static void UnpatchAll()
        {
            // Removed in reverse order of patching; a failure is logged and the rest are still
            // removed.
            for (int i = s_patched.Count - 1; i >= 0; i--)
            {
                try
                {
                    TuneupsPlugin.Harmony.Unpatch(s_patched[i].Key, s_patched[i].Value);
                }
                catch (Exception e)
                {
                    TuneupsPlugin.Log?.LogWarning("Trinket slots fix: removing a patch failed: " + e.Message);
                }
            }
            s_patched.Clear();
        }

        // The game's pieces are looked up by name, and every one of them is required.
        static bool Find(out string why)
        {
            // Besides the names, types are checked: the slot's field type, the bonus arrays' types
            // and static-ness, and each method's return type and parameters through Declared.
            // UnequipDeathDropItems is the only member that may be missing.
            why = null;
            Type item = typeof(ItemDrop.ItemData);
            s_slotField = AccessTools.Field(typeof(Humanoid), "m_trinketItem");
            if (s_slotField == null || s_slotField.FieldType != item)
            {
                why = "the game's trinket slot isn't there";
                return false;
            }
            s_bonusValuesField = AccessTools.Field(typeof(Player), "m_equipmentModifierValues");
            s_bonusFieldsField = AccessTools.Field(typeof(Player), "s_equipmentModifierSourceFields");
            if (s_bonusValuesField == null || s_bonusValuesField.FieldType != typeof(float[])
                || s_bonusFieldsField == null || !s_bonusFieldsField.IsStatic
                || s_bonusFieldsField.FieldType != typeof(FieldInfo[]))
            {
                why = "the game's equipment bonuses (max adrenaline and the rest) aren't the ones this fix was made for";
                return false;
            }
            s_isItemEquiped = Declared(typeof(Humanoid), "IsItemEquiped", typeof(bool), item);
            s_equipItem = Declared(typeof(Humanoid), "EquipItem", typeof(bool), item, typeof(bool));
            s_unequipItem = Declared(typeof(Humanoid), "UnequipItem", typeof(void), item, typeof(bool));
            s_unequipAll = Declared(typeof(Humanoid), "UnequipAllItems", typeof(void));
            s_statusEffects = Declared(typeof(Humanoid), "UpdateEquipmentStatusEffects", typeof(void));
            s_updateEquipment = Declared(typeof(Humanoid), "UpdateEquipment", typeof(void), typeof(float));
            s_setCount = Declared(typeof(Humanoid), "GetSetCount", typeof(int), typeof(string));
            s_updateBonuses = Declared(typeof(Player), "UpdateModifiers", typeof(void));
            s_unequipDeathDrop = Declared(typeof(Player), "UnequipDeathDropItems", typeof(void));
            MethodInfo setup = Declared(typeof(Humanoid), "SetupEquipment", typeof(void));
            MethodInfo wear = Declared(typeof(Humanoid), "DrainEquipedItemDurability", typeof(void), item, typeof(float));
            if (s_isItemEquiped == null || s_equipItem == null || s_unequipItem == null || s_unequipAll == null
                || s_statusEffects == null || s_updateEquipment == null || s_setCount == null || s_updateBonuses == null
                || setup == null || wear == null)
            {
                why = "the game's equipment code isn't the one this fix was made for";
                return false;
            }
            // Open instance delegates: the Humanoid passed in as the first argument becomes the
            // instance the game method runs on.
            s_setupEquipment = (Action<Humanoid>)Delegate.CreateDelegate(
                typeof(Action<Humanoid>), setup);
            s_wear = (Action<Humanoid, ItemDrop.ItemData, float>)Delegate.CreateDelegate(
                typeof(Action<Humanoid, ItemDrop.ItemData, float>), wear);
            return true;
        }

        /// <summary>
        /// Only methods declared on that type itself, with exactly these parameters; returns null
        /// unless the return type matches and the method is an instance method.
        /// </summary>
        static MethodInfo Declared(Type type, string name, Type result, params Type[] args)
        {
            MethodInfo m = AccessTools.DeclaredMethod(type, name, args);
            return m != null && m.ReturnType == result && !m.IsStatic ? m : null;
        }

        /// <summary>
        /// The game's own slot, which holds the trinket put on last.
        /// </summary>
        internal static ItemDrop.ItemData InSlot(Humanoid h)
        {
            return (ItemDrop.ItemData)s_slotField.GetValue(h);
        }

        static void SetSlot(Humanoid h, ItemDrop.ItemData item)
        {
            s_slotField.SetValue(h, item);
        }

        // The extra trinkets worn by a player.
        internal class Worn
        {
            internal readonly List<ItemDrop.ItemData> Extras = new List<ItemDrop.ItemData>();
            // being taken off: they still count as equipped until the game's unequip code is done
            internal readonly List<ItemDrop.ItemData> Leaving = new List<ItemDrop.ItemData>();
        }

        /// <summary>
        /// Looks up without creating, so characters that never wore a second trinket give null.
        /// </summary>
        internal static Worn WornBy(Humanoid h)
        {
            Worn w;
            return h != null && s_worn.TryGetValue(h, out w) ? w : null;
        }

        // Which extra trinkets have to come off for this one: the same trinket first (a copy isn't a second
        // trinket), then the oldest, until there is room for it.
        internal static List<ItemDrop.ItemData> ToTakeOff(IList<ItemDrop.ItemData> extras, ItemDrop.ItemData putOn,
            int slots)
        {
            // Items with the same m_name count as the same trinket; a null name matches nothing.
            // The first loop picks those; the second adds the oldest until at most slots - 1
            // remain. For example, extras [A, B, C] with slots 3 take off only A; if the new
            // trinket shares B's name, B alone comes off.
            List<ItemDrop.ItemData> off = new List<ItemDrop.ItemData>();
            string same = putOn?.m_shared?.m_name;
            foreach (ItemDrop.ItemData e in extras)
                if (e != null && same != null && e.m_shared != null && e.m_shared.m_name == same)
                    off.Add(e);
            int left = extras.Count - off.Count;
            foreach (ItemDrop.ItemData e in extras)
            {
                // slots - 1 because the game's slot holds the new trinket itself.
                if (left <= slots - 1) break;
                if (!off.Contains(e)) { off.Add(e); left--; }
            }
            return off;
        }

        // The slot count went down while extra trinkets were worn: take the ones that no longer fit off.
        static void TrimLocalPlayer()
        {
            // Only the local player's extras are trimmed when the setting changes.
            Player p = Player.m_localPlayer;
            if (p == null) return;
            Worn w = WornBy(p);
            if (w != null) Trim(p, w, Slots - 1);
        }

        static void Trim(Humanoid h, Worn w, int keep)
        {
            bool changed = false;
            // Takes the oldest first. keep below 0 counts as 0, and the 100 tries bound the loop
            // if taking off keeps failing.
            for (int tries = 0; w.Extras.Count > Math.Max(0, keep) && tries < 100; tries++)
            {
                ItemDrop.ItemData e = w.Extras[0];
                h.UnequipItem(e, false);
                // Normally BeforeUnequip has already removed it from Extras. If it is still first,
                // the game didn't take it off, so it is removed and marked unequipped here, and
                // the equipment is set up again once at the end.
                if (w.Extras.Count > 0 && ReferenceEquals(w.Extras[0], e))
                {
                    w.Extras.RemoveAt(0);
                    e.m_equipped = false;
                    changed = true;
                }
            }
            if (changed) s_setupEquipment(h);
        }

        // IsItemEquiped: an extra trinket counts as equipped.
        internal static void CountExtras(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Postfix on IsItemEquiped, for players only, and only for items whose m_equipped flag
            // is still set. Leaving counts too, so the game's own unequip code still sees the
            // trinket as equipped while it runs.
            if (__result || item == null || !item.m_equipped || !(__instance is Player)) return;
            Worn w = WornBy(__instance);
            if (w != null && (w.Extras.Contains(item) || w.Leaving.Contains(item))) __result = true;
        }

        /// <summary>
        /// Prefix on EquipItem. The trinket in the slot moves to the end of Extras and the slot is
        /// emptied, so the game puts the new one in an empty slot instead of swapping the old one
        /// out; __state hands the moved trinket to AfterEquip. A trinket already worn, in the slot
        /// or as an extra, is left alone.
        /// </summary>
        internal static void BeforeEquip(Humanoid __instance, ItemDrop.ItemData item,
            out ItemDrop.ItemData __state)
        {
            __state = null;
            try
            {
                if (!Active || item == null || !(__instance is Player) || item.m_shared == null
                    || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trinket) return;
                ItemDrop.ItemData old = InSlot(__instance);
                // Nothing in the slot, or this trinket is already worn: nothing to move.
                if (old == null || ReferenceEquals(old, item) || __instance.IsItemEquiped(item)) return;
                s_worn.GetOrCreateValue(__instance).Extras.Add(old);
                SetSlot(__instance, null);
                __state = old;
            }
            catch (Exception e)
            {
                TuneupsPlugin.Log?.LogWarning("Trinket slots fix: " + e.Message);
            }
        }

        /// <summary>
        /// Postfix on EquipItem. If the equip failed or the slot doesn't hold the item, the trinket
        /// moved by BeforeEquip goes back into the slot. Otherwise extras that no longer fit come
        /// off, with the same trigger flag as the equip.
        /// </summary>
        internal static void AfterEquip(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects,
            bool __result, ItemDrop.ItemData __state)
        {
            try
            {
                Worn w = item != null && __instance is Player ? WornBy(__instance) : null;
                if (w == null) return;
                ItemDrop.ItemData slot = InSlot(__instance);
                if (!__result || !ReferenceEquals(slot, item))
                {
                    // Not put on: the old one goes back in the slot.
                    if (__state != null && slot == null && w.Extras.Remove(__state)) SetSlot(__instance, __state);
                    return;
                }
                // With 'AzuExtendedPlayerInventory' every worn trinket gets a slot of its own; the new one may
                // have replaced another of them.
                ItemDrop.ItemData replaced = TrinketAzuSlots.TakeReplaced(item);
                if (replaced != null && !ReferenceEquals(replaced, item) && w.Extras.Contains(replaced))
                {
                    __instance.UnequipItem(replaced, triggerEquipEffects);
                    TrinketAzuSlots.LogReplaced(item, replaced);
                }
                // ToTakeOff returns a separate list, because each UnequipItem removes from
                // w.Extras through BeforeUnequip while the loop runs.
                foreach (ItemDrop.ItemData e in ToTakeOff(w.Extras, item, Slots))
                    __instance.UnequipItem(e, triggerEquipEffects);
            }
            catch (Exception e)
            {
                TuneupsPlugin.Log?.LogWarning("Trinket slots fix: " + e.Message);
            }
        }

        /// <summary>
        /// Prefix on UnequipItem. __state is the extra's old index when an extra comes off (it
        /// waits in Leaving meanwhile), -2 when the slot trinket comes off while extras are worn,
        /// and -1 otherwise, so AfterUnequip does nothing.
        /// </summary>
        internal static void BeforeUnequip(Humanoid __instance, ItemDrop.ItemData item, out int __state)
        {
            __state = -1; // -2: the trinket in the slot
            try
            {
                Worn w = item != null && __instance is Player ? WornBy(__instance) : null;
                if (w == null) return;
                int i = w.Extras.IndexOf(item);
                if (i >= 0) { w.Extras.RemoveAt(i); w.Leaving.Add(item); __state = i; }
                else if (w.Extras.Count > 0 && ReferenceEquals(item, InSlot(__instance))) __state = -2;
            }
            catch (Exception e)
            {
                TuneupsPlugin.Log?.LogWarning("Trinket slots fix: " + e.Message);
            }
        }

        /// <summary>
        /// Postfix on UnequipItem. An extra still equipped afterwards goes back at its old index,
        /// clamped to the list's length. When the slot trinket really came off and the slot is
        /// empty, the newest extra moves into it: slot D with extras [A, B] becomes slot B with
        /// extras [A].
        /// </summary>
        internal static void AfterUnequip(Humanoid __instance, ItemDrop.ItemData item, int __state)
        {
            if (__state == -1) return;
            try
            {
                Worn w = WornBy(__instance);
                if (w == null) return;
                if (__state >= 0)
                {
                    w.Leaving.Remove(item);
                    // still equipped: it stays worn where it was
                    if (item.m_equipped) w.Extras.Insert(Math.Min(__state, w.Extras.Count), item);
                    return;
                }
                // the trinket in the slot came off: the last one put on goes in it
                if (item.m_equipped || InSlot(__instance) != null || w.Extras.Count == 0) return;
                ItemDrop.ItemData last = w.Extras[w.Extras.Count - 1];
                w.Extras.RemoveAt(w.Extras.Count - 1);
                SetSlot(__instance, last);
                s_setupEquipment(__instance);
            }
            catch (Exception e)
            {
                TuneupsPlugin.Log?.LogWarning("Trinket slots fix: " + e.Message);
            }
        }

        /// <summary>
        /// Prefix on UnequipAllItems and, when it exists, UnequipDeathDropItems: every extra comes
        /// off before the game's own code runs.
        /// </summary>
        internal static void TakeOffExtras(Humanoid __instance)
        {
            try
            {
                Worn w = __instance is Player ? WornBy(__instance) : null;
                if (w != null) Trim(__instance, w, 0);
            }
            catch (Exception e)
            {
                TuneupsPlugin.Log?.LogWarning("Trinket slots fix: " + e.Message);
            }
        }

        // Durability: the game wears the equipped items down; this tidies up and wears the rest.
        internal static void WearAndTidy(Humanoid __instance, float dt)
        {
            // Postfix on UpdateEquipment, for players with extras only.
            if (!(__instance is Player)) return;
            Worn w = WornBy(__instance);
            if (w == null || w.Extras.Count == 0) return;
            try
            {
                Inventory inv = __instance.GetInventory();
                bool changed = false;
                // Backwards, so RemoveAt keeps the remaining indices valid. An extra no longer in
                // the inventory or no longer flagged equipped is dropped; only those gone from the
                // inventory also get m_equipped cleared.
                for (int i = w.Extras.Count - 1; i >= 0; i--)
                {
                    ItemDrop.ItemData e = w.Extras[i];
                    bool inInv = e != null && inv != null && inv.ContainsItem(e);
                    if (!inInv || !e.m_equipped)
                    {
                        w.Extras.RemoveAt(i);
                        if (e != null && !inInv) e.m_equipped = false;
                        changed = true;
                    }
                }
                if (changed) s_setupEquipment(__instance);
                for (int i = w.Extras.Count - 1; i >= 0; i--)
                {
                    // Rechecked on each step so that if Extras shrinks during a drain call, the
                    // loop doesn't index past its end.
                    if (i >= w.Extras.Count) continue;
                    ItemDrop.ItemData e = w.Extras[i];
                    if (e.m_shared != null && e.m_shared.m_useDurability) s_wear(__instance, e, dt);
                }
            }
            catch (Exception e)
            {
                if (!s_wearErrorLogged)
                    TuneupsPlugin.Log?.LogWarning("Trinket slots fix: wearing the extra trinkets failed: "
                        + e.Message);
                s_wearErrorLogged = true;
            }
        }

        // UpdateModifiers: the extra trinkets' equipment bonuses join the worn trinket's; max adrenaline adds up
        // only with Max adrenaline adds up, otherwise the bar is set by OneBar.
        internal static void AddExtraBonuses(Player __instance)
        {
            // Postfix on UpdateModifiers. With no extras and the setting off, it still runs, so
            // that OneBar cuts adrenaline down after a trinket came off; with the setting on,
            // there is then nothing to add.
            Worn w = WornBy(__instance);
            bool addsUp = AddsUp != null && AddsUp.Value;
            if (w == null || w.Extras.Count == 0 && addsUp) return;
            try
            {
                if (s_bonusFields == null)
                    s_bonusFields = (FieldInfo[])s_bonusFieldsField.GetValue(null);
                float[] v = (float[])s_bonusValuesField.GetValue(__instance);
                if (s_bonusFields == null || v == null) return;
                int n = Math.Min(s_bonusFields.Length, v.Length);
                // FindIndex gives -1 when the field isn't there; either way the lookup happens
                // once.
                if (s_maxAdrenaline == -2)
                    s_maxAdrenaline = Array.FindIndex(s_bonusFields,
                        f => f != null && f.Name == "m_maxAdrenaline" && f.FieldType == typeof(float));
                // -1: the bar isn't taken from one trinket (Max adrenaline adds up, or the game moved it)
                int bar = addsUp || s_maxAdrenaline >= n ? -1 : s_maxAdrenaline;
                // Logged once: without the index the extras' max adrenaline is added like every
                // other bonus.
                if (!addsUp && bar < 0 && !s_barMissingLogged)
                {
                    s_barMissingLogged = true;
                    TuneupsPlugin.Log?.LogWarning("Trinket slots: the game's max adrenaline isn't among its equipment "
                        + "bonuses as this was made for: the worn trinkets' max adrenaline adds up, as before 1.1.6.");
                }
                foreach (ItemDrop.ItemData e in w.Extras)
                {
                    if (e == null || e.m_shared == null) continue;
                    for (int i = 0; i < n; i++)
                        if (i != bar) v[i] += (float)s_bonusFields[i].GetValue(e.m_shared);
                }
                if (bar >= 0) OneBar(__instance, w, v, bar);
            }
            catch (Exception e)
            {
                if (!s_bonusErrorLogged)
                    TuneupsPlugin.Log?.LogWarning("Trinket slots fix: adding the extra trinkets' bonuses failed: "
                        + e.Message);
                s_bonusErrorLogged = true;
            }
        }

        /// <summary>
        /// The slot trinket and the extras in the last bar message, compared by SameBar so the
        /// message repeats only when they change.
        /// </summary>
        static ItemDrop.ItemData s_barSlot;
        static readonly List<ItemDrop.ItemData> s_barExtras = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Caps on the bar messages (20) and cut messages (10).
        /// </summary>
        static int s_barLogs;
        static int s_clampLogs;
        static bool s_barForce;
        static bool s_barMissingLogged;
        /// <summary>
        /// Reused on each call to hold the extras' max adrenaline in Extras order.
        /// </summary>
        static readonly List<float> s_barValues = new List<float>();

        // One bar: the max adrenaline is the largest worn trinket's (plus other gear's), and adrenaline over it
        // is cut to a full bar.
        static void OneBar(Player player, Worn w, float[] values, int bar)
        {
            // Takes the largest of the slot's and the extras' max adrenaline, without adding them
            // up. The player's max is read after values[bar] is changed, and adrenaline above it
            // is cut through the field reference. The rest only logs.
            ItemDrop.ItemData slot = InSlot(player);
            float inSlot = MaxOf(slot), sum = inSlot;
            List<float> each = s_barValues;
            each.Clear();
            foreach (ItemDrop.ItemData e in w.Extras)
            {
                float m = MaxOf(e);
                each.Add(m);
                sum += m;
            }
            float bigger = TrinketMax(inSlot, each, false);
            // values[bar] already holds the slot trinket's max plus other gear's, so otherGear is
            // other gear's part alone. The slot trinket's part is then swapped for the largest
            // one. For example, slot 20, extras 30 and 10, other gear 5: values[bar] goes from 25
            // to 35, and added up it would have been 35 - 30 + 60 = 65.
            float otherGear = values[bar] - inSlot;
            values[bar] += bigger - inSlot;
            float max = player.GetMaxAdrenaline();
            if (s_adrenaline != null)
            {
                float adrenaline = s_adrenaline(player);
                float clamped = ClampTo(adrenaline, max);
                if (clamped != adrenaline)
                {
                    s_adrenaline(player) = clamped;
                    if (s_clampLogs++ < 10)
                        TuneupsPlugin.Log?.LogInfo("Trinket slots: adrenaline " + adrenaline.ToString("0.#", CultureInfo.InvariantCulture)
                            + " was more than the bar holds (" + max.ToString("0.#", CultureInfo.InvariantCulture)
                            + "): cut to a full bar, so it never shows over-full (the cut itself sets off no "
                            + "full-adrenaline effect).");
                }
            }
            // The message is for the local player only, with extras worn, at most 20 times, and
            // only when the worn set differs from the last message or a setting change forced it.
            if (s_barLogs >= 20 || w.Extras.Count == 0 || !ReferenceEquals(player, Player.m_localPlayer) || SameBar(slot, w.Extras)) return;
            s_barLogs++;
            List<string> who = new List<string>();
            if (slot != null) who.Add(NameOf(slot) + " " + inSlot.ToString("0.#", CultureInfo.InvariantCulture) + " (shown on you)");
            for (int i = 0; i < w.Extras.Count; i++)
                who.Add(NameOf(w.Extras[i]) + " " + each[i].ToString("0.#", CultureInfo.InvariantCulture));
            TuneupsPlugin.Log?.LogInfo("Trinket slots: max adrenaline "
                + max.ToString("0.#", CultureInfo.InvariantCulture)
                + ": the largest worn trinket's (" + bigger.ToString("0.#", CultureInfo.InvariantCulture)
                + ") as in the game" + (otherGear != 0f
                    ? ", plus " + otherGear.ToString("0.#", CultureInfo.InvariantCulture) + " from other gear" : "")
                + "; added up it would be "
                + (max - bigger + sum).ToString("0.#", CultureInfo.InvariantCulture) + " (trinkets: "
                + string.Join(", ", who.ToArray()) + "; " + AddsUpKey + " is off). When the bar is full, all "
                + who.Count + " trinkets' full-adrenaline effects go off.");
        }

        // The trinkets' part of the bar: the largest worn trinket's max adrenaline, or all of them added up.
        internal static float TrinketMax(float inSlot, IList<float> extras, bool addsUp)
        {
            // For example, slot 20 and extras [30, 10] give 30, or 60 when added up; null or empty
            // extras give inSlot.
            float max = inSlot;
            if (extras != null)
                foreach (float v in extras) max = addsUp ? max + v : Math.Max(max, v);
            return max;
        }

        internal static float ClampTo(float adrenaline, float max)
        {
            // A max of zero or less leaves adrenaline as it is: (50, 35) gives 35, (50, 0) gives
            // 50.
            return max > 0f && adrenaline > max ? max : adrenaline;
        }

        static float MaxOf(ItemDrop.ItemData item)
        {
            // 0 for a missing item or data, or when max adrenaline wasn't found among the bonuses.
            if (item == null || item.m_shared == null || s_maxAdrenaline < 0) return 0f;
            return (float)s_bonusFields[s_maxAdrenaline].GetValue(item.m_shared);
        }

        static string NameOf(ItemDrop.ItemData item)
        {
            // Falls back to the raw name when localization is missing or throws, and to "?" when
            // there is no name.
            string name = item?.m_shared?.m_name ?? "?";
            try { return Localization.instance != null ? Localization.instance.Localize(name) : name; }
            catch { return name; }
        }

        static bool SameBar(ItemDrop.ItemData slot, List<ItemDrop.ItemData> extras)
        {
            // Same only when the slot trinket and every extra, in order, are the same objects as
            // last time. A pending s_barForce makes one call report a change and is cleared here.
            // A change is stored as the new last state.
            bool same = !s_barForce && ReferenceEquals(slot, s_barSlot) && extras.Count == s_barExtras.Count;
            s_barForce = false;
            for (int i = 0; same && i < extras.Count; i++) same = ReferenceEquals(extras[i], s_barExtras[i]);
            if (same) return true;
            s_barSlot = slot;
            s_barExtras.Clear();
            s_barExtras.AddRange(extras);
            return false;
        }

        // Set bonuses count the extra trinkets too.
        internal static void CountExtrasInSet(Humanoid __instance, string setName, ref int __result)
        {
            // Postfix on GetSetCount: each extra with the same set name adds one piece.
            Worn w = __instance is Player ? WornBy(__instance) : null;
            if (w == null) return;
            foreach (ItemDrop.ItemData e in w.Extras)
                if (e != null && e.m_shared != null && e.m_shared.m_setName == setName) __result++;
        }

        // UpdateEquipmentStatusEffects: the extra trinkets' own equip effects join the set the game builds.
        internal static IEnumerable<CodeInstruction> HookExtraEffects(IEnumerable<CodeInstruction> instructions)
        {
            // Inserts AddExtraEffects(this, set) just before the game starts enumerating
            // m_equipmentStatusEffects. If that place isn't found, the code is returned unchanged
            // and s_effectsHooked stays false.
            List<CodeInstruction> code = instructions.ToList();
            CodeInstruction loadSet;
            int at = FindEffectsPlace(code, out loadSet);
            if (at < 0)
            {
                // Without the always-on effects the fix isn't turned on.
                s_effectsHooked = false;
                TuneupsPlugin.Log?.LogWarning("Trinket slots fix: couldn't find the place in the game's code for "
                    + "the extra trinkets' always-on effects.");
                if (Active) SetOnState();
                return code;
            }
            CodeInstruction arg = new CodeInstruction(OpCodes.Ldarg_0);
            // The labels on the game's instruction move to the first inserted one.
            arg.labels.AddRange(code[at].labels);
            code[at].labels.Clear();
            code.InsertRange(at, new[]
            {
                arg, loadSet,
                new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(TrinketSlotsFix), nameof(AddExtraEffects))),
            });
            s_effectsHooked = true;
            if (Active) SetOnState();
            return code;
        }

        // The place: after the new HashSet<StatusEffect> is stored, where the game starts going through
        // m_equipmentStatusEffects. Returned with the instruction that loads the set.
        internal static int FindEffectsPlace(List<CodeInstruction> code, out CodeInstruction loadSet)
        {
            loadSet = null;
            // The first parameterless new HashSet<StatusEffect>. The instruction right after it
            // must store it in a local; after that, the first 'ldarg.0; ldfld
            // Humanoid.m_equipmentStatusEffects' must be followed by a GetEnumerator call,
            // otherwise -1.
            int at = code.FindIndex(ci => ci.opcode == OpCodes.Newobj
                && ci.operand is ConstructorInfo c && c.DeclaringType == typeof(HashSet<StatusEffect>)
                && c.GetParameters().Length == 0);
            if (at < 0 || at + 1 >= code.Count) return -1;
            loadSet = LoadOf(code[at + 1]);
            if (loadSet == null) return -1;
            for (int i = at + 2; i + 2 < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Ldarg_0 || code[i + 1].opcode != OpCodes.Ldfld) continue;
                FieldInfo f = code[i + 1].operand as FieldInfo;
                if (f == null || f.Name != "m_equipmentStatusEffects" || f.DeclaringType != typeof(Humanoid)) continue;
                bool call = code[i + 2].opcode == OpCodes.Callvirt || code[i + 2].opcode == OpCodes.Call;
                MethodInfo m = code[i + 2].operand as MethodInfo;
                return call && m != null && m.Name == "GetEnumerator" ? i : -1;
            }
            return -1;
        }

        static CodeInstruction LoadOf(CodeInstruction store)
        {
            // Each form of stloc maps to the matching ldloc with the same operand; any other
            // instruction gives null.
            OpCode op = store.opcode;
            if (op == OpCodes.Stloc_0) return new CodeInstruction(OpCodes.Ldloc_0);
            if (op == OpCodes.Stloc_1) return new CodeInstruction(OpCodes.Ldloc_1);
            if (op == OpCodes.Stloc_2) return new CodeInstruction(OpCodes.Ldloc_2);
            if (op == OpCodes.Stloc_3) return new CodeInstruction(OpCodes.Ldloc_3);
            if (op == OpCodes.Stloc_S) return new CodeInstruction(OpCodes.Ldloc_S, store.operand);
            if (op == OpCodes.Stloc) return new CodeInstruction(OpCodes.Ldloc, store.operand);
            return null;
        }

        /// <summary>
        /// Called from the game's method with the character and the set it is building. Being a
        /// HashSet, it holds an effect once even when two trinkets share it. A failure is only
        /// logged at debug level.
        /// </summary>
        internal static void AddExtraEffects(Humanoid humanoid, HashSet<StatusEffect> effects)
        {
            try
            {
                Worn w = effects != null && humanoid is Player ? WornBy(humanoid) : null;
                if (w == null) return;
                foreach (ItemDrop.ItemData e in w.Extras)
                {
                    StatusEffect st = e?.m_shared?.m_equipStatusEffect;
                    if (st != null) effects.Add(st);
                }
            }
            catch (Exception e)
            {
                TuneupsPlugin.Log?.LogDebug("Trinket slots fix: " + e.Message);
            }
        }
    }
}
