/*
 * Runs BlacksmithingExpanded's real crafting and XP calls and reads the weapons it changes.
 * Helpers build items with a chosen crafter, forge them at a given level, raise the player's level
 * by giving XP, upgrade at the crafting GUI and read the Tuneups status lines. Each test adds its
 * items to the local player's inventory and removes them in finally. The plugin's settings are
 * shared statics, so each test that changes one sets it back. The last test calls the pure share
 * rules directly with fixed numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ItemDataManager;
using UnityEngine;
using Xunit;
using BE = BlacksmithingExpanded.BlacksmithingExpanded;

namespace Tuneups.Tests
{
    // BlacksmithingExpanded's damage fixes, with its stand-in loaded: the bonus it stores with a weapon, spread over
    // every damage type, raised to the player's level, and its extra element.
    public class BlacksmithingTests
    {
        internal static Player Me => Player.m_localPlayer;

        /// <summary>
        /// The crafter id decides whose Blacksmithing level an item follows. Durability is on for
        /// every item built here.
        /// </summary>
        internal static ItemDrop.ItemData Item(string name, long crafter, float slash = 0f, float fire = 0f, float armor = 0f,
            int quality = 1, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.OneHandedWeapon)
        {
            var shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type, m_useDurability = true, m_armor = armor };
            shared.m_damages.m_slash = slash;
            shared.m_damages.m_fire = fire;
            return new ItemDrop.ItemData { m_shared = shared, m_crafterID = crafter, m_quality = quality };
        }

        /// <summary>
        /// The blacksmithing record BlacksmithingExpanded keeps in the item's custom data, read
        /// through ItemDataManager.
        /// </summary>
        internal static BE.BlacksmithingItemData Data(ItemDrop.ItemData item) => item.Data().Get<BE.BlacksmithingItemData>();

        internal static int Level() => BE.GetPlayerBlacksmithingLevel(Me);

        // Blacksmithing XP, as BlacksmithingExpanded gives it, until the player's level is reached.
        internal static void RaiseTo(int level)
        {
            while (Level() < level) BE.GiveBlacksmithingXP(Me, 1f);
        }

        /// <summary>
        /// Single throws unless exactly one status line starts with the given text, so a missing or
        /// repeated line fails the test.
        /// </summary>
        internal static string Line(string start) => Started.Run("tuneups").Single(l => l.StartsWith(start, StringComparison.Ordinal));

        /// <summary>
        /// Uses the existing InventoryGui or makes one, then calls its private DoCrafting for the
        /// player. The item at the same grid spot is returned, since the upgrade takes the old
        /// item's place.
        /// </summary>
        internal static ItemDrop.ItemData Upgrade(ItemDrop.ItemData item)
        {
            InventoryGui gui = InventoryGui.instance != null ? InventoryGui.instance : new GameObject("InventoryGui").AddComponent<InventoryGui>();
            gui.m_craftUpgradeItem = item;
            typeof(InventoryGui).GetMethod("DoCrafting", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(gui, new object[] { Me });
            return Me.GetInventory().GetItemAt(item.m_gridPos.x, item.m_gridPos.y);
        }

        internal static void Drop(IEnumerable<ItemDrop.ItemData> items)
        {
            foreach (ItemDrop.ItemData item in items) Me.GetInventory().RemoveItem(item);
        }

        [Fact]
        public void KeepTheExtraElementGivesAFireWeaponUpgradedIntoFireAnElementOnlyWhileOn()
        {
            Started.Plugin();
            // Level 75 is what the infusion test treats as the level where an extra element
            // unlocks. Both passes therefore run at or above it.
            RaiseTo(Math.Max(Level(), 75));
            var made = new List<ItemDrop.ItemData>();
            try
            {
                foreach (bool on in new[] { true, false })
                {
                    TuneupsPlugin.ExtraElement.Value = on;
                    // The name includes the setting, so the two passes make two different weapons.
                    ItemDrop.ItemData staff = Item("$test_firestaff_" + on, Me.GetPlayerID(), slash: 10f, fire: 40f);
                    // Forged at level 1, so the bonuses come from the smith's work and not from a
                    // high forging level.
                    BE.ApplyCraftingBonuses(staff, 1);
                    Me.GetInventory().AddItem(staff);
                    ItemDrop.ItemData up = Upgrade(staff);
                    made.AddRange(new[] { staff, up });

                    Assert.Equal(2, up.m_quality);
                    Assert.True(Data(up).damageFire > 0f);                        // the upgrade bonus went to its own fire
                    Assert.Equal(on, up.m_shared.m_damages.m_frost > 0f);          // BlacksmithingExpanded's extra element
                    if (on) Assert.Matches(@"^Keep the extra element \(BlacksmithingExpanded\): on \(kept \d+ times this session\)$",
                        Line("Keep the extra element"));
                }
                Assert.Equal("Keep the extra element (BlacksmithingExpanded): off: turned off in the settings", Line("Keep the extra element"));
            }
            finally { TuneupsPlugin.ExtraElement.Value = true; Drop(made); }
        }

        /// <summary>
        /// A stored slash bonus of, say, 10.8 gives slash 64.8 in both modes. Fire gets 4 + 10.8 =
        /// 14.8 under WholeBonus, or 4 + 4 × 10.8 / 54 = 4.8 under SamePercentage, the same 20%
        /// rise as slash.
        /// </summary>
        [Fact]
        public void EveryDamageTypeGetsTheWholeBonusThenTheSamePercentageAfterSwitching()
        {
            Started.Plugin();
            ItemDrop.ItemData mine = Item("$test_dyrnwyn", Me.GetPlayerID(), slash: 54f, fire: 4f, quality: 3);
            // Made by another player (777) at level 20, so the spreading applies to weapons
            // whatever their maker.
            ItemDrop.ItemData theirs = Item("$test_dyrnwyn_other", 777L, slash: 54f, fire: 4f, quality: 2);
            BE.ApplyCraftingBonuses(mine, Math.Max(Level(), 1));
            BE.ApplyCraftingBonuses(theirs, 20);
            Me.GetInventory().AddItem(mine);
            Me.GetInventory().AddItem(theirs);
            try
            {
                foreach (ItemDrop.ItemData w in new[] { mine, theirs })
                {
                    float bonus = Data(w).damageSlash;
                    Assert.True(bonus > 0f && Data(w).damageFire == 0f);           // BlacksmithingExpanded gave it to slash only
                    // Compared to 3 decimal places.
                    Assert.Equal(54f + bonus, w.m_shared.m_damages.m_slash, 3);
                    Assert.Equal(4f + bonus, w.m_shared.m_damages.m_fire, 3);
                }
                Assert.StartsWith("Upgrade every damage type (BlacksmithingExpanded): on, every damage type gets WholeBonus",
                    Line("Upgrade every damage type"));

                TuneupsPlugin.AllDamageMode.Value = AllDamageUpgrade.EveryTypeGets.SamePercentage;

                foreach (ItemDrop.ItemData w in new[] { mine, theirs })
                {
                    float bonus = Data(w).damageSlash;
                    Assert.Equal(54f + bonus, w.m_shared.m_damages.m_slash, 3);
                    Assert.Equal(4f + 4f * bonus / 54f, w.m_shared.m_damages.m_fire, 3);
                }
                Assert.Matches(@"^Upgrade every damage type \(BlacksmithingExpanded\): on, every damage type gets SamePercentage " +
                    @"\(weapons written \d+ times this session\)$", Line("Upgrade every damage type"));
            }
            finally
            {
                TuneupsPlugin.AllDamageMode.Value = AllDamageUpgrade.EveryTypeGets.WholeBonus;
                Drop(new[] { mine, theirs });
            }
        }

        [Fact]
        public void OwnItemsFollowTheLevelWhenCarriedLoadedBeforeTheCharacterAndTakenIn()
        {
            Started.Plugin();
            Player me = Me;
            // At least level 10, so the player is above the forging level of 5 used next.
            RaiseTo(Math.Max(Level(), 10));
            ItemDrop.ItemData sword = Item("$test_level_sword", me.GetPlayerID(), slash: 100f);
            // Another crafter's id: the same sword must not follow this player's level.
            ItemDrop.ItemData theirs = Item("$test_level_sword", 999L, slash: 100f);
            ItemDrop.ItemData chest = Item("$test_level_chest", me.GetPlayerID(), armor: 20f, type: ItemDrop.ItemData.ItemType.Chest);
            foreach (ItemDrop.ItemData item in new[] { sword, theirs, chest })
            {
                BE.ApplyCraftingBonuses(item, 5);
                me.GetInventory().AddItem(item);
            }
            // The same sword as saved in a chest: it loads before the character does.
            ItemDrop.ItemData stored = Item("$test_level_sword", me.GetPlayerID(), slash: 100f);
            stored.m_customData = new Dictionary<string, string>(sword.m_customData);
            Container box = new GameObject("piece_chest").AddComponent<Container>();
            try
            {
                float theirSlash = theirs.m_shared.m_damages.m_slash;
                // With no local player, the item loads into the chest before the character exists.
                // It keeps its forged level, as the next check shows.
                Player.m_localPlayer = null;
                try { box.GetInventory().AddItem(stored); }
                finally { Player.m_localPlayer = me; }
                Assert.True(stored.m_shared.m_damages.m_slash < sword.m_shared.m_damages.m_slash);   // still its forged level
                var save = new ZPackage();
                // Saving and loading the player must rewrite the stored sword to match the carried
                // one.
                me.Save(save);
                me.Load(save);
                Assert.Equal(sword.m_shared.m_damages.m_slash, stored.m_shared.m_damages.m_slash, 3);

                float slash = sword.m_shared.m_damages.m_slash, armor = chest.m_shared.m_armor;
                // The next multiple of 5 above the current level, for example 12 gives 15. This
                // crosses one tier boundary, so the bonus rises.
                RaiseTo((Level() / 5 + 1) * 5);
                Assert.True(sword.m_shared.m_damages.m_slash > slash);
                Assert.True(chest.m_shared.m_armor > armor);
                Assert.Equal(theirSlash, theirs.m_shared.m_damages.m_slash);      // another maker's level isn't known

                // Moving the sword from the chest into the inventory must keep it equal to the
                // carried sword.
                box.GetInventory().RemoveItem(stored);
                me.GetInventory().AddItem(stored);
                Assert.Equal(sword.m_shared.m_damages.m_slash, stored.m_shared.m_damages.m_slash, 3);
                string line = Line("Bonus follows your Blacksmithing level");
                Assert.Matches(@"^Bonus follows your Blacksmithing level \(BlacksmithingExpanded\): on \(items raised \d+ times this session, " +
                    @"\d+ written again after your character loaded, \d+ brought up to date as they came into your inventory", line);
            }
            finally
            {
                UnityEngine.Object.Destroy(box.gameObject);
                Drop(new[] { sword, theirs, chest, stored });
            }
        }

        [Fact]
        public void AWeaponForgedBelowTheUnlockLevelGetsAnElementOnceTheLevelReachesIt()
        {
            Started.Plugin();
            // At least 74, so the weapon is forged below 75 and the level may still be short of
            // it.
            RaiseTo(Math.Max(Level(), 74));
            ItemDrop.ItemData axe = Item("$test_infusion_axe", Me.GetPlayerID(), slash: 50f);
            BE.ApplyCraftingBonuses(axe, 50);
            Me.GetInventory().AddItem(axe);
            try
            {
                // The sum of the five elemental damages. It stays 0 until an element is added.
                float Elements() { HitData.DamageTypes d = axe.m_shared.m_damages; return d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit; }
                // Checked only when the level was still below 75, since earlier tests may have
                // raised it already.
                if (Level() < 75) Assert.Equal(0f, Elements());
                RaiseTo(75);
                Assert.True(Elements() > 0f);
                // The element comes from the level alone; no infusion is written into the weapon's
                // record.
                Assert.True(string.IsNullOrEmpty(Data(axe).infusion));            // nothing saved with the weapon
                Assert.Matches(@"^Elemental infusion follows your level \(BlacksmithingExpanded\): on \(extra element added \d+ times",
                    Line("Elemental infusion follows your level"));
            }
            finally { Drop(new[] { axe }); }
        }

        [Fact]
        public void ShareRules()
        {
            // Level part: 1% of physical 54 per 5 levels, from 50 to 75 is 5 tiers more.
            Assert.Equal(2.7f, AllDamageUpgrade.LevelExtra(54f, 50, 75, 5, true, 1f, 1), 3);
            // With the flag false, the same 5 tiers add 1 each, giving 5, instead of a share of
            // 54.
            Assert.Equal(5f, AllDamageUpgrade.LevelExtra(54f, 50, 75, 5, false, 1f, 1), 3);
            // A current level below the forged one adds nothing, not a negative amount.
            Assert.Equal(0f, AllDamageUpgrade.LevelExtra(54f, 75, 50, 5, true, 1f, 1));

            // Eight damage slots. Slot 1 carries slash 54 and slot 3 fire 4, the fire that Pick
            // must avoid below.
            float[] baseV = { 0f, 54f, 0f, 4f, 0f, 0f, 0f, 0f };
            float[] stored = { 0f, 10f, 0f, 0f, 0f, 0f, 0f, 0f };
            // The stored 10 plus the 2.7 level part gives 12.7 in slot 1.
            Assert.Equal(12.7f, AllDamageUpgrade.WithLevel(baseV, stored, 50, 75, 5, true, 1f, 1)[1], 3);
            // Null means no change: the levels are equal, or in the next call nothing is stored.
            Assert.Null(AllDamageUpgrade.WithLevel(baseV, stored, 75, 75, 5, true, 1f, 1));
            Assert.Null(AllDamageUpgrade.WithLevel(baseV, new float[8], 50, 75, 5, true, 1f, 1));

            // With the first flag false, fire (slot 3) gets no share of the bonus.
            Assert.Equal(0f, AllDamageUpgrade.Share(baseV, stored, false, true, true)[3]);
            Assert.Null(AllDamageUpgrade.Share(baseV, new float[8], true, true, true));

            // 20 plus 0.5 plus two tiers of 0.5 (levels 5 to 15 in steps of 5) comes to 21.5. With
            // a last argument of 21, the result is 21.
            Assert.Equal(21.5f, AllDamageUpgrade.ArmorWithLevel(20f, 0.5f, 5, 15, 5, 0.5f, 0f), 3);
            Assert.Equal(21f, AllDamageUpgrade.ArmorWithLevel(20f, 0.5f, 5, 15, 5, 0.5f, 21f), 3);
            // Equal levels give NaN, the float result's way of saying there is nothing to change.
            Assert.True(float.IsNaN(AllDamageUpgrade.ArmorWithLevel(20f, 0.5f, 15, 15, 5, 0.5f, 0f)));

            // Pick must be repeatable for the same name and crafter. Its slot lies in 4 to 7,
            // never 3, which already has fire.
            int pick = AllDamageUpgrade.Infusion.Pick(baseV, "$sword", 1000L);
            Assert.InRange(pick, 4, 7);                                             // never fire, which it has
            Assert.Equal(pick, AllDamageUpgrade.Infusion.Pick(baseV, "$sword", 1000L));
            // When slots 3 to 7 all hold damage, -1 comes back, even though slots 0 and 2 are
            // empty.
            Assert.Equal(-1, AllDamageUpgrade.Infusion.Pick(new[] { 0f, 1f, 0f, 1f, 1f, 1f, 1f, 1f }, "$sword", 1000L));
        }
    }
}
