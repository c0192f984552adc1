/*
 * Tests the trinket slots, which let the local player wear up to three trinkets. Trinket adds a
 * trinket with its own adrenaline, movement modifier and equip effect to the player's inventory,
 * and each test equips some, then reads which are worn, the player's equip effects and modifier
 * values, the adrenaline maximum, the AzuExtendedPlayerInventory slots and the status lines.
 * TakeOff in each finally block unequips and removes the trinkets, so the shared player starts
 * clean for the next test.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AzuEPI;
using HarmonyLib;
using UnityEngine;
using Xunit;
using ItemData = ItemDrop.ItemData;

namespace Tuneups.Tests
{
    public class TrinketTests
    {
        // A trinket in the local player's inventory, with its own always-on effect.
        private static ItemData Trinket(string name, float adrenaline = 0f, float movement = 0f)
        {
            var item = new ItemData();
            // Each trinket's movement modifier acts as its marker, so the summed modifier shows
            // which trinkets are worn.
            item.m_shared = new ItemData.SharedData
            {
                m_name = name, m_itemType = ItemData.ItemType.Trinket, m_maxAdrenaline = adrenaline,
                m_movementModifier = movement, m_equipStatusEffect = new StatusEffect { m_name = "SE_" + name },
            };
            // Started.Plugin runs here because the helper needs Player.m_localPlayer.
            Started.Plugin();
            Player.m_localPlayer.GetInventory().AddItem(item);
            return item;
        }

        private static void TakeOff(IEnumerable<ItemData> items)
        {
            Player p = Player.m_localPlayer;
            p.UnequipAllItems();
            foreach (ItemData item in items) p.GetInventory().RemoveItem(item);
            // One frame lets the player and the slots catch up with the removal.
            EngineLoop.Frame();
        }

        /// <summary>
        /// The results come back in the order the items were given.
        /// </summary>
        private static bool[] Worn(IEnumerable<ItemData> items) => items.Select(Player.m_localPlayer.IsItemEquiped).ToArray();

        /// <summary>
        /// The modifier values are private, so they are read by reflection; the tests read index 1,
        /// the summed movement modifiers.
        /// </summary>
        private static float[] Modifiers() =>
            (float[])AccessTools.Field(typeof(Player), "m_equipmentModifierValues").GetValue(Player.m_localPlayer);

        [Fact]
        public void FourTrinketsLeaveTheLastThreeWornWithTheirEffectsAndBonuses()
        {
            Assert.Contains("Trinket slots: on (up to 3 at once); adrenaline bar as long as the worn trinket with the most "
                + "max adrenaline, as in the game", Started.Run("tuneups"));
            // T1 to T4 get movement modifiers 1 to 4.
            List<ItemData> t = Enumerable.Range(1, 4).Select(i => Trinket("T" + i, 0f, i)).ToList();
            Player p = Player.m_localPlayer;
            try
            {
                foreach (ItemData item in t) p.EquipItem(item, true);
                // The fourth equip pushes out T1, the oldest.
                Assert.Equal(new[] { false, true, true, true }, Worn(t));
                var effects = (HashSet<StatusEffect>)AccessTools.Field(typeof(Humanoid), "m_equipmentStatusEffects").GetValue(p);
                Assert.True(effects.SetEquals(t.Skip(1).Select(i => i.m_shared.m_equipStatusEffect)));
                // T2 to T4 remain, so the sum is 9.
                Assert.Equal(2f + 3f + 4f, Modifiers()[1]);

                // One slot leaves only T4 worn, with a sum of 4.
                TuneupsPlugin.TrinketSlots.Value = 1;
                Assert.Equal(new[] { false, false, false, true }, Worn(t));
                Assert.Equal(4f, Modifiers()[1]);
                Assert.Contains("Trinket slots: off: set to 1 in the settings (one trinket, as in the game)", Started.Run("tuneups"));
            }
            finally
            {
                TuneupsPlugin.TrinketSlots.Value = 3;
                TakeOff(t);
            }
        }

        [Fact]
        public void MaxAdrenalineIsTheLargestWornTrinketsOrTheSum()
        {
            ItemData a = Trinket("A", 30f), b = Trinket("B", 10f);
            Player p = Player.m_localPlayer;
            try
            {
                p.EquipItem(a, true);
                p.EquipItem(b, true);
                // By default the maximum is the largest worn trinket's, 30.
                Assert.Equal(30f, p.GetMaxAdrenaline());
                TrinketSlotsFix.AddsUp.Value = true;
                // UpdateModifiers is invoked so the new setting applies without equipping again;
                // with it, 30 + 10 = 40.
                AccessTools.Method(typeof(Player), "UpdateModifiers").Invoke(p, null);
                Assert.Equal(40f, p.GetMaxAdrenaline());
                Assert.Contains("Trinket slots: on (up to 3 at once); adrenaline bar the worn trinkets' max adrenaline added up",
                    Started.Run("tuneups"));
            }
            finally
            {
                TrinketSlotsFix.AddsUp.Value = false;
                TakeOff(new[] { a, b });
            }
        }

        [Fact]
        public void ExtraTrinketsShowInTheirOwnAzuSlotsAndADropOnOneSwapsIt()
        {
            Assert.Contains("Extra trinkets in their own slots (AzuExtendedPlayerInventory): on: Trinket 2 to Trinket 3 "
                + "(AzuExtendedPlayerInventory)", Started.Run("tuneups"));
            // Two extra slots come after AzuExtendedPlayerInventory's own trinket slot and before
            // its weapon slot.
            Assert.Equal(new[] { "$azu_epi_trinket", "Trinket 2", "Trinket 3", "$azu_epi_weapon" }, API.Slots.Select(s => s.Name));
            List<ItemData> t = Enumerable.Range(1, 4).Select(i => Trinket("T" + i)).ToList();
            Player p = Player.m_localPlayer;
            InventoryGui gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            InventoryGrid grid = new GameObject("PlayerGrid").AddComponent<InventoryGrid>();
            grid.m_inventory = p.GetInventory();
            try
            {
                foreach (ItemData item in t.Take(3)) p.EquipItem(item, true);
                EngineLoop.Frame();
                // The newest trinket shows in the first slot, so T3, T2 and T1 appear in that
                // order.
                Assert.Equal(new[] { t[2], t[1], t[0] }, API.Slots.Take(3).Select(s => s.Shown));

                // T4 picked up and dropped onto Trinket 2, which shows T2: T2 comes off, not T1, the one worn longest.
                MethodBase click = AccessTools.Method(typeof(InventoryGui), "OnSelectedItem");
                // The first click picks up T4 from its place in the grid.
                click.Invoke(gui, new object[] { grid, t[3], t[3].m_gridPos, InventoryGrid.Modifier.Select });
                // The second click drops it at column 1, one row past the grid's height, the spot
                // the test uses for Trinket 2.
                click.Invoke(gui, new object[] { grid, t[1], new Vector2i(1, p.GetInventory().GetHeight()), InventoryGrid.Modifier.Select });
                Assert.Equal(new[] { true, false, true, true }, Worn(t));
                EngineLoop.Frame();
                // T4 takes the first slot, and T3 and T1 follow.
                Assert.Equal(new[] { t[3], t[2], t[0] }, API.Slots.Take(3).Select(s => s.Shown));
                Assert.Contains("Trinket slots: T4 was dropped onto T2's slot: T2 came off", Started.Log());
            }
            finally
            {
                Object.Destroy(gui.gameObject);
                Object.Destroy(grid.gameObject);
                TakeOff(t);
            }
        }

        [Fact]
        public void EquipOrderRulesAndTheBar()
        {
            ItemData a = Trinket("A"), b = Trinket("B"), c = Trinket("C"), d = Trinket("D"), copyOfB = Trinket("B");
            Player p = Player.m_localPlayer;
            try
            {
                // The extras to take off for a new one: the same trinket first, then the oldest.
                Assert.Equal(new[] { b, a }, TrinketSlotsFix.ToTakeOff(new[] { a, b, c, d }, copyOfB, 3));
                // A copy of a worn trinket replaces it; the slot trinket coming off makes room for the newest extra.
                foreach (ItemData item in new[] { a, b, c, copyOfB }) p.EquipItem(item, true);
                // The copy of B takes B's place.
                Assert.Equal(new[] { true, false, true, true }, Worn(new[] { a, b, c, copyOfB }));
                p.UnequipItem(copyOfB, true);
                Assert.Same(c, p.m_trinketItem);
                Assert.Equal(new[] { a }, TrinketSlotsFix.WornBy(p).Extras);
            }
            finally { TakeOff(new[] { a, b, c, d, copyOfB }); }

            // A value over the limit is cut to the limit, while a limit of 0 leaves the value as
            // it is.
            Assert.Equal(100f, TrinketSlotsFix.ClampTo(120f, 100f));
            Assert.Equal(80f, TrinketSlotsFix.ClampTo(80f, 100f));
            Assert.Equal(50f, TrinketSlotsFix.ClampTo(50f, 0f));
        }
    }
}
