/*
 * Gives each worn trinket beyond the first its own equipment slot in the extended player
 * inventory, and makes dropping a trinket onto a worn one swap those two. Apply reads the setting
 * and the trinket count from TrinketSlotsFix. It finds AddSlot and TryGetSlotIndexByName by
 * reflection once, then adds slots from "Trinket 2" upward, each with a getter (Shown) and a check
 * (Fits) bound to its own number. Registered only grows, so asking for fewer slots waits for a
 * restart. A Harmony prefix and finalizer on InventoryGui.OnSelectedItem share static fields:
 * BeforeDrop takes the target trinket off, AfterDrop puts it back if the dragged one didn't go on,
 * and TakeReplaced reads the pair in between.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace Tuneups
{
    internal static class TrinketAzuSlots
    {
        /// <summary>
        /// Used both to check that the plugin is loaded and to find the assembly that holds its API
        /// type.
        /// </summary>
        internal const string Guid = "Azumatt.AzuExtendedPlayerInventory";
        internal const string Key = "Extra trinkets in their own slots";

        internal const string Description =
            "With AzuExtendedPlayerInventory and Trinket slots above 1: every worn trinket gets an equipment slot of its own. Its own Trinket slot shows the trinket you put on last (the one that shows on your character); slots named Trinket 2, Trinket 3 and so on (up to Trinket slots) show the others, newest first, so the last one holds the trinket that comes off next. Drag a trinket onto any of them to put it on, or out of one to take it off, as with other equipment. Dropping a trinket onto a slot that holds a worn trinket takes that one off. Off: the extra trinkets are worn without a slot of their own, as before 1.1.12. Without AzuExtendedPlayerInventory this does nothing. Turning it on adds the slots right away; turning it off takes effect the next time you start the game (AzuExtendedPlayerInventory then moves anything in those slots back into your inventory). Each player's own setting.";

        // Each player's own setting.
        internal static ConfigEntry<bool> Setting;

        internal static ConfigEntry<bool> Bind(ConfigFile config)
        {
            // Goes in section "3 - Trinkets" and defaults to on; Apply treats a Setting that was
            // never bound as on.
            Setting = config.Bind("3 - Trinkets", Key, true, Description);
            return Setting;
        }

        // How many extra-trinket slots this added to AzuExtendedPlayerInventory.
        // They can't be removed again, so going from more slots to fewer takes
        // effect on the next start.
        internal static int Registered { get; private set; }

        // What it resolved to, for the settings panel.
        internal static string State = "off: not set up yet";

        // The name of extra-trinket slot k (from 2 up).
        internal static string SlotName(int k)
        {
            return "Trinket " + k;
        }

        // The index of the trinket for slot k in worn.Extras, which holds them
        // oldest first, or -1: index count - 1 is slot 2, index count - 2 is
        // slot 3, and on down to index 0 in slot count + 1.
        internal static int ExtraIndexFor(int extrasCount, int k)
        {
            // Slot 1 is the other mod's own trinket slot, so k below 2 has no extra. With 3
            // extras, k=2 gives index 2 (newest), k=3 gives 1, k=4 gives 0, and k=5 gives -1
            // because 4 > 3.
            if (k < 2 || k - 1 > extrasCount) return -1;
            return extrasCount - (k - 1);
        }

        // Sets up the extra-trinket slots from the setting and Trinket slots:
        // adds the ones still missing, hooks the drop on the inventory once, and
        // sets State for the settings panel.
        internal static void Apply(string why)
        {
            try
            {
                bool on = Setting == null || Setting.Value;
                // need is the total number of trinkets worn at once; with the trinket fix off only
                // one is worn, so there are no extras.
                int need = TrinketSlotsFix.Active ? TrinketSlotsFix.Slots : 1;
                if (!on)
                {
                    State = "off: turned off in the settings" + (Registered > 0 ? "; " + Names() + " stay until you restart the game" : " (the extra trinkets are worn without a slot of their own)");
                    FileLog.Setup(TuneupsPlugin.Log, "Trinket slots: Extra trinkets in their own slots " + State + " (" + why + ").");
                    return;
                }
                if (need < 2)
                {
                    State = "off: one trinket (Trinket slots is 1, or the trinket fix is off)" + (Registered > 0 ? "; " + Names() + " stay, empty, until you restart the game" : "");
                    FileLog.Setup(TuneupsPlugin.Log, "Trinket slots: own slots " + State + " (" + why + ").");
                    return;
                }
                // Slot k holds extra k-1, so need trinkets take need - 1 extra slots; with need=4
                // and Registered=1 the loop below adds Trinket 3 and Trinket 4.
                if (Registered < need - 1)
                {
                    string noApi;
                    if (!Find(out noApi))
                    {
                        State = "off: " + noApi;
                        FileLog.Setup(TuneupsPlugin.Log, "Trinket slots: no slots of their own for the extra trinkets: " + noApi + ". They are worn without one, as before 1.1.12.");
                        return;
                    }
                    List<string> added = new List<string>();
                    // Starting at Registered + 2 skips the slots already added, so calling Apply
                    // again after a settings change adds only the missing ones.
                    for (int k = Registered + 2; k <= need; k++)
                    {
                        int place = PlaceFor(k);
                        string refused;
                        if (!Add(k, place, out refused))
                        {
                            TuneupsPlugin.Log?.LogWarning("Trinket slots: AzuExtendedPlayerInventory didn't add the slot " + SlotName(k) + ": " + refused + ". " + (Registered > 0 ? "The trinkets past " + SlotName(Registered + 1) : "The extra trinkets") + " are worn without a slot of their own.");
                            // Stops at the first refusal so the slots stay numbered without gaps,
                            // and Registered keeps the last one that was added.
                            break;
                        }
                        // Updated after each slot, so slots added before a later failure or
                        // exception still count.
                        Registered = k - 1;
                        added.Add(SlotName(k) + (place >= 0 ? " (place " + place + ")" : " (at the end)"));
                    }
                    if (added.Count > 0) FileLog.Setup(TuneupsPlugin.Log, "Trinket slots: added " + string.Join(", ", added.ToArray()) + " to AzuExtendedPlayerInventory's equipment for the extra trinkets (" + why + ").");
                    // HookDrop guards itself, so reaching this on every call that adds slots
                    // patches the method only once.
                    HookDrop();
                }

                // For example, need=3 with Registered=4 reads "on: Trinket 2 to Trinket 5 …;
                // Trinket 4 and up stay empty until you restart the game".
                State = Registered <= 0
                    ? "off: AzuExtendedPlayerInventory didn't add the slots (see the log)"
                    : "on: " + Names() + " (AzuExtendedPlayerInventory)"
                      + (Registered < need - 1 ? "; the trinkets past " + SlotName(Registered + 1) + " have no slot" : "")
                      + (Registered > need - 1 ? "; " + SlotName(need + 1) + " and up stay empty until you restart the game" : "");
            }
            catch (Exception ex)
            {
                // Registered keeps whatever was added before the exception, so a later Apply
                // resumes from there.
                State = "off: an error (" + ex.Message + ")";
                TuneupsPlugin.Log?.LogWarning("Trinket slots: adding slots to AzuExtendedPlayerInventory failed: " + (ex.InnerException ?? ex).Message + ". The extra trinkets are worn without a slot of their own.");
            }
        }

        private static string Names()
        {
            // Registered=1 gives "Trinket 2" and Registered=3 gives "Trinket 2 to Trinket 4".
            return Registered > 0 ? (Registered == 1 ? SlotName(2) : SlotName(2) + " to " + SlotName(Registered + 1)) : "no slots";
        }

        /// <summary>Checks the API (AddSlot, and TryGetSlotIndexByName from 2.6.5) and caches the methods; false with the problem in why.</summary>
        private static MethodInfo s_addSlot;
        private static MethodInfo s_indexByName;
        /// <summary>
        /// Set on the first lookup so a failed lookup isn't repeated; later calls return a general
        /// reason instead of the first one.
        /// </summary>
        private static bool s_looked;
        private static bool Find(out string why)
        {
            why = null;
            if (s_addSlot != null) return true;
            if (s_looked) { why = "AzuExtendedPlayerInventory isn't there or its API isn't the one this was made for"; return false; }
            s_looked = true;
            if (!Chainloader.PluginInfos.ContainsKey(Guid)) { why = "AzuExtendedPlayerInventory isn't installed"; return false; }
            Type api = OtherMods.Find(Guid, "AzuExtendedPlayerInventory", "AzuEPI.API");
            if (api == null) { why = "AzuExtendedPlayerInventory has no AzuEPI.API (another version than 2.6.3?)"; return false; }
            // Matches the exact parameter list and a bool return, so any other shape of AddSlot
            // counts as not found.
            MethodInfo add = api.GetMethod("AddSlot", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), typeof(Func<Player, ItemData>), typeof(Func<ItemData, bool>), typeof(int) }, null);
            if (add == null || add.ReturnType != typeof(bool)) { why = "AzuExtendedPlayerInventory's API has no AddSlot(name, item, check, place) (another version than 2.6.3?)"; return false; }
            MethodInfo indexByName = api.GetMethod("TryGetSlotIndexByName", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), typeof(int).MakeByRefType(), typeof(bool) }, null);
            // Optional: without it PlaceFor puts each slot at the end and Exists reports false.
            s_indexByName = indexByName != null && indexByName.ReturnType == typeof(bool) ? indexByName : null;
            s_addSlot = add;
            return true;
        }

        // The place right after the slot before slot k (AzuEPI's own trinket
        // slot for slot 2), or -1 to put the slot at the end, which is also what
        // happens without TryGetSlotIndexByName.
        private static int PlaceFor(int k)
        {
            if (s_indexByName == null) return -1;
            try
            {
                // The array is needed because the second parameter is by reference: Invoke writes
                // the found index back into args[1]. For k=3 it looks up "Trinket 2"; if that is
                // at 7, slot 3 goes at 8.
                object[] args = new object[] { k == 2 ? "$azu_epi_trinket" : SlotName(k - 1), -1, true };
                if ((bool)s_indexByName.Invoke(null, args) && args[1] is int i && i >= 0) return i + 1;
            }
            catch
            {
            }
            // Any failure or a name that isn't found leaves the slot to go at the end.
            return -1;
        }

        private static bool Exists(string name)
        {
            if (s_indexByName == null) return false;
            try
            {
                // Used only after AddSlot threw, to tell whether the slot was added anyway.
                return (bool)s_indexByName.Invoke(null, new object[] { name, -1, false });
            }
            catch
            {
                return false;
            }
        }

        private static bool Add(int k, int place, out string refused)
        {
            refused = null;
            int slot = k; // the Func captures per call, not the loop variable
            // The other mod calls get to fill the slot and check to decide whether an item may be
            // dropped into it.
            Func<Player, ItemData> get = (Player p) => Shown(p, slot);
            Func<ItemData, bool> check = (ItemData item) => Fits(item, slot);
            bool done;
            try
            {
                // A place of -1 asks for the slot at the end.
                done = (bool)s_addSlot.Invoke(null, new object[] { SlotName(k), get, check, place });
            }
            catch (Exception ex)
            {
                // The API can throw after adding the slot: if the slot is
                // there, it counts as added.
                if (!Exists(SlotName(k))) throw;
                TuneupsPlugin.Log?.LogWarning("Trinket slots: AzuExtendedPlayerInventory added " + SlotName(k) + " but then failed: " + (ex.InnerException ?? ex).Message);
                done = true;
            }
            // A plain false from AddSlot means the slot wasn't added, and Apply stops adding
            // further ones.
            if (!done) refused = "it said no (is " + SlotName(k) + " in its Removed Equipment Slots setting?)";
            return done;
        }

        /// <summary>
        /// What slot k shows: the worn trinket ExtraIndexFor picks, if it's still
        /// equipped and in the inventory; only while the trinket fix is on and k
        /// is within its slots. Changes for the local player are logged.
        /// </summary>
        private static readonly ItemData[] s_shown = new ItemData[7];
        internal static ItemData Shown(Player player, int k)
        {
            ItemData shown = null;
            try
            {
                // A registered slot numbered above the current Trinket slots shows nothing, which
                // is how slots left from a larger setting stay empty.
                if (player != null && TrinketSlotsFix.Active && k <= TrinketSlotsFix.Slots)
                {
                    TrinketSlotsFix.Worn worn = TrinketSlotsFix.WornBy(player);
                    int i = worn != null ? ExtraIndexFor(worn.Extras.Count, k) : -1;
                    if (i >= 0)
                    {
                        shown = worn.Extras[i];
                        Inventory inventory = player.GetInventory();
                        // An entry that is no longer worn or no longer in the inventory shows as
                        // empty rather than as a stale item.
                        if (shown == null || !shown.m_equipped || inventory == null || !inventory.ContainsItem(shown)) shown = null;
                    }
                }
                // s_shown holds 7 entries, so changes are tracked and logged only for slot numbers
                // up to 6, and only for the local player.
                if (k >= 0 && k < s_shown.Length && s_shown[k] != shown && player == Player.m_localPlayer)
                {
                    // Caps these lines at 40 per session; s_shown is still updated after the cap.
                    if (s_moveLogs < 40)
                    {
                        s_moveLogs++;
                        TuneupsPlugin.Log?.LogInfo("Trinket slots: " + SlotName(k) + " now shows " + (shown != null ? NameOf(shown) : "nothing") + (s_shown[k] != null ? " (" + NameOf(s_shown[k]) + " moved out)" : "") + (s_moveLogs == 40 ? " (no more of these lines this session)" : "") + ".");
                    }
                    s_shown[k] = shown;
                }
            }
            catch (Exception ex)
            {
                // s_errorLogs is shared by Shown, BeforeDrop and AfterDrop, so at most three of
                // these warnings appear in total.
                if (s_errorLogs++ < 3) TuneupsPlugin.Log?.LogWarning("Trinket slots: showing " + SlotName(k) + " failed: " + ex.Message);
                return null;
            }
            return shown;
        }

        /// <summary>
        /// Accepts any trinket into any extra slot within the current count; which one is shown
        /// still follows wear order through Shown.
        /// </summary>
        internal static bool Fits(ItemData item, int k)
        {
            return item != null && item.m_shared != null && item.m_shared.m_itemType == ItemData.ItemType.Trinket && TrinketSlotsFix.Active && k <= TrinketSlotsFix.Slots;
        }

        /// <summary>
        /// Dropping a trinket onto a worn one's slot: BeforeDrop takes the worn
        /// one off first, so that one makes room instead of the one worn
        /// longest; AfterDrop puts it back on if the dropped one didn't go on.
        /// </summary>
        private static AccessTools.FieldRef<InventoryGui, ItemData> s_dragItem;
        private static bool s_dropHooked;
        private static void HookDrop()
        {
            // Set before patching so a failed attempt is not retried on the next Apply.
            if (s_dropHooked) return;
            s_dropHooked = true;
            try
            {
                // Reads the item the mouse is dragging from the private field of the inventory
                // screen.
                s_dragItem = AccessTools.FieldRefAccess<InventoryGui, ItemData>("m_dragItem");
                MethodInfo onSelected = AccessTools.DeclaredMethod(typeof(InventoryGui), "OnSelectedItem", new[] { typeof(InventoryGrid), typeof(ItemData), typeof(Vector2i), typeof(InventoryGrid.Modifier) });
                if (onSelected == null) throw new Exception("InventoryGui.OnSelectedItem isn't there");
                // The prefix runs first among prefixes so the worn trinket is off before other
                // patches see the drop; the finalizer runs even if the original method throws.
                TuneupsPlugin.Harmony.Patch(onSelected,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(TrinketAzuSlots), nameof(BeforeDrop))) { priority = Priority.First },
                    finalizer: new HarmonyMethod(AccessTools.Method(typeof(TrinketAzuSlots), nameof(AfterDrop))));
            }
            catch (Exception ex)
            {
                // With no field accessor BeforeDrop returns early, so drops fall back to the
                // default behaviour.
                s_dragItem = null;
                TuneupsPlugin.Log?.LogWarning("Trinket slots: dropping a trinket onto a worn one takes off the one worn longest instead of that one: " + ex.Message);
            }
        }

        private static ItemData s_replace;  // the trinket in the slot being replaced
        private static ItemData s_replaceWith; // the trinket the mouse had
        private static ItemData s_tookOff; // what to put back on
        private static ItemData s_tookOffFor; // the trinket whose arrival took it off
        /// <summary>
        /// These counters cap each kind of log line per session.
        /// </summary>
        private static int s_moveLogs;
        private static int s_replaceLogs;
        private static int s_errorLogs;
        private static int s_backLogs;
        internal static void BeforeDrop(InventoryGui __instance, InventoryGrid grid, ItemData item)
        {
            // Cleared first so nothing from an earlier drop is carried into this one.
            s_tookOffFor = null;
            s_tookOff = null;
            s_replaceWith = null;
            s_replace = null;
            try
            {
                if (s_dragItem == null || Registered <= 0 || !TrinketSlotsFix.Active || item == null || grid == null) return;
                Player player = Player.m_localPlayer;
                ItemData drag = s_dragItem(__instance);
                // Needs a different trinket on the mouse and a trinket under it; dropping a
                // trinket onto itself is left alone.
                if (player == null || drag == null || drag == item || !IsTrinket(drag) || !IsTrinket(item)) return;
                // Acts only within the player's own inventory grid, with the dragged trinket not
                // worn and the target trinket worn.
                if (grid.GetInventory() != player.GetInventory() || player.IsItemEquiped(drag) || !player.IsItemEquiped(item)) return;
                s_replace = item;
                s_replaceWith = drag;
                player.UnequipItem(item, false);
                // Recorded only if the unequip took effect, so AfterDrop never tries to put back
                // something that was never taken off.
                if (!player.IsItemEquiped(item))
                {
                    s_tookOff = item;
                    s_tookOffFor = drag;
                }
            }
            catch (Exception ex)
            {
                if (s_errorLogs++ < 3) TuneupsPlugin.Log?.LogWarning("Trinket slots: " + ex.Message);
            }
        }

        internal static void AfterDrop()
        {
            // Copies and then clears everything, including the pair TakeReplaced reads, so that
            // pair is only available while OnSelectedItem runs.
            ItemData off = s_tookOff;
            ItemData wanted = s_tookOffFor;
            s_tookOffFor = null;
            s_tookOff = null;
            s_replaceWith = null;
            s_replace = null;
            if (off == null) return;
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null) return;
                // The dragged trinket is now worn, so the swap worked and nothing is put back.
                if (wanted != null && player.IsItemEquiped(wanted))
                {
                    LogReplaced(wanted, off);
                }
                else if (!player.IsItemEquiped(off) && player.GetInventory() != null && player.GetInventory().ContainsItem(off))
                {
                    // Put back only if it's still in the inventory and not worn again already, so
                    // a trinket that was moved or dropped meanwhile stays where it is.
                    player.EquipItem(off, false);
                    if (s_backLogs < 20)
                    {
                        s_backLogs++;
                        TuneupsPlugin.Log?.LogInfo("Trinket slots: " + NameOf(wanted) + " didn't go on, so " + NameOf(off) + " was put back on" + (s_backLogs == 20 ? " (no more of these lines this session)" : "") + ".");
                    }
                }
            }
            catch (Exception ex)
            {
                if (s_errorLogs++ < 3) TuneupsPlugin.Log?.LogWarning("Trinket slots: after a drop: " + ex.Message);
            }
        }

        /// <summary>
        /// The trinket being replaced, if putOn is the one that was dropped onto
        /// its slot, else null; forgets both either way.
        /// </summary>
        internal static ItemData TakeReplaced(ItemData putOn)
        {
            // Matches only the trinket that was on the mouse: dropping A onto worn B makes
            // TakeReplaced(A) return B, while any other item gets null, and both cases clear the
            // pair.
            ItemData off = s_replace != null && putOn == s_replaceWith ? s_replace : null;
            s_replaceWith = null;
            s_replace = null;
            return off;
        }

        internal static void LogReplaced(ItemData putOn, ItemData off)
        {
            // At most 20 of these lines per session.
            if (s_replaceLogs >= 20) return;
            s_replaceLogs++;
            TuneupsPlugin.Log?.LogInfo("Trinket slots: " + NameOf(putOn) + " was dropped onto " + NameOf(off) + "'s slot: " + NameOf(off) + " came off (not the one worn longest).");
        }

        private static bool IsTrinket(ItemData item)
        {
            return item?.m_shared != null && item.m_shared.m_itemType == ItemData.ItemType.Trinket;
        }

        private static string NameOf(ItemData item)
        {
            // Falls back to "?" when the item or its shared data is missing.
            string name = item?.m_shared?.m_name ?? "?";
            try
            {
                // Falls back to the raw name when localization isn't ready or throws.
                return Localization.instance != null ? Localization.instance.Localize(name) : name;
            }
            catch
            {
                return name;
            }
        }
    }
}
