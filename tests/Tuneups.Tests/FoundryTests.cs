/*
 * Checks that FoundryBlacksmithing gives BlacksmithingExpanded's crafting bonus in three cases.
 * The first is items taken out of a Frost Foundry and picked up near it soon after. The second is
 * upgrades of items without the bonus. The third is items of the loading character's own making
 * found without it. A taken-out item is noted as pending with its prefab, place and time, and a
 * later pickup matches a note by prefab, distance and age. Helpers brought in from
 * BlacksmithingTests make the items, read their bonus data and status lines, and drop the items in
 * each finally. Counters such as Given are session totals, so each test compares against the value
 * read at its start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static Tuneups.Tests.BlacksmithingTests;
using BE = BlacksmithingExpanded.BlacksmithingExpanded;

namespace Tuneups.Tests
{
    // BlacksmithingExpanded's crafting bonus where it doesn't give it itself: out of the Frost Foundry, on an upgrade
    // of an item without it, and for the player's items made without it.
    public class FoundryTests
    {
        // A Frost Foundry that hardens a cast into a sword, its two item prefabs in the game's ObjectDB.
        private sealed class Foundry : IDisposable
        {
            /// <summary>
            /// Exposed so tests can move taken-out items relative to the station's position.
            /// </summary>
            internal readonly CookingStation Station;
            private readonly GameObject m_cast, m_sword;
            /// <summary>
            /// m_made is set only when no ObjectDB existed, so Dispose destroys just one this class
            /// created.
            /// </summary>
            private readonly ObjectDB m_made;

            internal Foundry()
            {
                // The cast is a material with maker 0; the sword starts at 40 slash, which the
                // bonus must raise.
                m_cast = Prefab("CastTest", Item("$test_cast", 0L, type: ItemDrop.ItemData.ItemType.Material));
                m_cast.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 10;
                m_sword = Prefab("SwordNordTest", Item("$test_swordnord", 0L, slash: 40f));
                // Adding an ObjectDB to an active object runs its Awake at once, filling
                // ObjectDB.instance before the next line adds to it.
                if (ObjectDB.instance == null) m_made = new GameObject("ObjectDB").AddComponent<ObjectDB>();
                ObjectDB.instance.m_items.AddRange(new[] { m_cast, m_sword });
                var go = new GameObject("piece_frostfoundry");
                // The station is set up while inactive, so its Awake sees the net view, the slot
                // and the conversion.
                go.SetActive(false);
                go.transform.position = new Vector3(3f, 0f, 0f);
                go.AddComponent<ZNetView>();
                Station = go.AddComponent<CookingStation>();
                Station.m_name = "$piece_frostfoundry";
                Station.m_slots = new[] { new GameObject("slot").transform };
                Station.m_slots[0].SetParent(go.transform, false);
                // One cast turns into one sword after 1 s.
                Station.m_conversion.Add(new CookingStation.ItemConversion
                    { m_from = m_cast.GetComponent<ItemDrop>(), m_to = m_sword.GetComponent<ItemDrop>(), m_cookTime = 1f });
                go.SetActive(true);
            }

            private static GameObject Prefab(string name, ItemDrop.ItemData data)
            {
                var go = new GameObject(name);
                go.AddComponent<ItemDrop>().m_itemData = data;
                // Pointing the data back at its own GameObject gives every clone of it a drop
                // prefab.
                data.m_dropPrefab = go;
                return go;
            }

            // A cast put on and hardened, then taken out: the sword that came out, lying by the station.
            internal ItemDrop Harden()
            {
                // A fresh copy of the cast's data, with its drop prefab set, so each call hardens
                // a new item.
                ItemDrop.ItemData cast = m_cast.GetComponent<ItemDrop>().m_itemData.Clone();
                cast.m_dropPrefab = m_cast;
                Me.GetInventory().AddItem(cast);
                Station.Interact(Me, false, false);
                // At the 0.02 s a frame that the late pickup below counts on, 60 frames are 1.2 s,
                // past the 1 s cook time.
                EngineLoop.Frames(60);
                Assert.Equal("SwordNordTest", FoundryBlacksmithing.NextDone(Station));
                // The second interaction takes the finished sword out, after which NextDone finds
                // no other done item.
                Station.Interact(Me, false, false);
                Assert.Null(FoundryBlacksmithing.NextDone(Station));
                return UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Last(d => d.name == "SwordNordTest(Clone)");
            }

            public void Dispose()
            {
                // Removes the two prefabs from whichever ObjectDB is current, which may be one
                // that existed before this foundry.
                ObjectDB.instance?.m_items.RemoveAll(p => p == m_cast || p == m_sword);
                // m_made is null when an ObjectDB already existed; the null check skips it and
                // anything already destroyed.
                foreach (UnityEngine.Object o in new UnityEngine.Object[] { Station.gameObject, m_cast, m_sword, m_made })
                    if (o != null) UnityEngine.Object.Destroy(o);
            }
        }

        [Fact]
        public void WhatComesOutOfTheFoundryGetsTheBonusWhenPickedUpNearby()
        {
            Started.Plugin();
            RaiseTo(Math.Max(Level(), 10));
            var taken = new List<ItemDrop.ItemData>();
            using var foundry = new Foundry();
            try
            {
                int given = FoundryBlacksmithing.Given;
                ItemDrop near = foundry.Harden();
                taken.Add(near.m_itemData);
                // Picked up where it came out and at once, so it matches the pending note and gets
                // the bonus.
                Assert.True(Me.Pickup(near.gameObject, false, false));
                Assert.True(Data(near.m_itemData).level > 0);
                Assert.True(near.m_itemData.m_shared.m_damages.m_slash > 40f);
                Assert.Equal(given + 1, FoundryBlacksmithing.Given);

                ItemDrop far = foundry.Harden();
                taken.Add(far.m_itemData);
                // Moved 20 m from the station, beyond the 16 m that TakeOutMatchingRules already
                // rejects.
                far.transform.position = foundry.Station.transform.position + new Vector3(20f, 0f, 0f);
                Assert.True(Me.Pickup(far.gameObject, false, false));
                Assert.Null(Data(far.m_itemData));
                // The far sword's note stays, which the status line reports as one taken out and
                // not picked up yet.
                Assert.Equal("Blacksmithing at the Frost Foundry (BlacksmithingExpanded): on (" + FoundryBlacksmithing.Given +
                    " items given the bonus this session), 1 taken out and not picked up yet", Line("Blacksmithing at the Frost Foundry"));

                ItemDrop late = foundry.Harden();
                taken.Add(late.m_itemData);
                // Window seconds at 0.02 s a frame, plus 50 frames more, so the pickup comes after
                // the time window.
                EngineLoop.Frames((int)(FoundryBlacksmithing.Window / 0.02f) + 50);
                Assert.True(Me.Pickup(late.gameObject, false, false));
                Assert.Null(Data(late.m_itemData));
                // A note past its window is dropped from Pending, not kept for a later pickup.
                Assert.DoesNotContain(FoundryBlacksmithing.Pending, t => t.Prefab == "SwordNordTest");
            }
            finally { FoundryBlacksmithing.Pending.Clear(); Drop(taken); }
        }

        [Fact]
        public void UpgradingAnOwnItemWithoutTheBonusGivesItOneAndLeavesAnItemWithIt()
        {
            Started.Plugin();
            ItemDrop.ItemData bare = Item("$test_upgrade_bare", Me.GetPlayerID(), slash: 40f);
            ItemDrop.ItemData has = Item("$test_upgrade_has", Me.GetPlayerID(), slash: 40f);
            // This item is given the bonus up front, at a level of at least 1, so its upgrade must
            // not count again.
            BE.ApplyCraftingBonuses(has, Math.Max(Level(), 1));
            var made = new List<ItemDrop.ItemData> { bare, has };
            Me.GetInventory().AddItem(bare);
            Me.GetInventory().AddItem(has);
            try
            {
                int given = FoundryBlacksmithing.UpgradeBonus.Given;
                ItemDrop.ItemData up = Upgrade(bare);
                made.Add(up);
                // The upgraded item's bonus data records its new quality, 2.
                Assert.Equal(2, Data(up).lastKnownQuality);
                Assert.True(up.m_shared.m_damages.m_slash > 40f);
                Assert.Equal(given + 1, FoundryBlacksmithing.UpgradeBonus.Given);

                ItemDrop.ItemData up2 = Upgrade(has);
                made.Add(up2);
                // The count stays at given + 1, because the item that already had the bonus got
                // none.
                Assert.Equal(given + 1, FoundryBlacksmithing.UpgradeBonus.Given);
                Assert.Equal("Bonus on upgrade for items without it (BlacksmithingExpanded): on (" + (given + 1) +
                    " items given the bonus this session)", Line("Bonus on upgrade for items without it"));
            }
            finally { Drop(made); }
        }

        [Fact]
        public void OnLoadOwnItemsWithoutTheBonusGetItAndOthersAreCountedAsLeft()
        {
            Started.Plugin();
            ItemDrop.ItemData mine = Item("$test_catchup_mine", Me.GetPlayerID(), slash: 30f, quality: 2);
            // 4242 is a maker id other than this character's.
            ItemDrop.ItemData theirs = Item("$test_catchup_theirs", 4242L, slash: 30f, quality: 2);
            // Two by one maker: each counts as left.
            ItemDrop.ItemData theirs2 = Item("$test_catchup_theirs", 4242L, slash: 30f, quality: 2);
            Me.GetInventory().AddItem(mine);
            Me.GetInventory().AddItem(theirs);
            Me.GetInventory().AddItem(theirs2);
            try
            {
                int given = FoundryBlacksmithing.CatchUp.Given, left = FoundryBlacksmithing.CatchUp.LeftOthers;
                var save = new ZPackage();
                Me.Save(save);
                // Saving and loading the character is what runs the catch-up over its inventory.
                Me.Load(save);
                Assert.True(Data(mine).level > 0);
                Assert.Contains(mine.m_customData.Keys, k => k.Contains("BlacksmithingItemData"));   // saved with the item
                Assert.Null(Data(theirs));
                Assert.Equal(given + 1, FoundryBlacksmithing.CatchUp.Given);
                // Both items by the other maker count as left, one each.
                Assert.Equal(left + 2, FoundryBlacksmithing.CatchUp.LeftOthers);
                Assert.Equal("Bonus for your items made without it (BlacksmithingExpanded): on (" + (given + 1) +
                    " items given the bonus this session, " + (left + 2) + " made by others left)", Line("Bonus for your items made without it"));
            }
            finally { Drop(new[] { mine, theirs, theirs2 }); }
        }

        [Fact]
        public void TakeOutMatchingRules()
        {
            Started.Plugin();
            var at = new Vector3(100f, 0f, 100f);
            float now = Time.time;
            // A pending note for one taken-out item at (100, 0, 100) at the current time, with 2
            // as its last argument.
            FoundryBlacksmithing.Note("SwordRuleTest", "$sword", "station", at, now, 2);
            try
            {
                // 14 m away and 599 s later still matches.
                FoundryBlacksmithing.Taken t = FoundryBlacksmithing.TakenFor("SwordRuleTest", at + new Vector3(14f, 0f, 0f), now + 599f);
                Assert.NotNull(t);
                // 16 m away, 601 s later, or another prefab do not match, so the limits lie
                // between 14 and 16 m and between 599 and 601 s.
                Assert.Null(FoundryBlacksmithing.TakenFor("SwordRuleTest", at + new Vector3(16f, 0f, 0f), now));
                Assert.Null(FoundryBlacksmithing.TakenFor("SwordRuleTest", at, now + 601f));
                Assert.Null(FoundryBlacksmithing.TakenFor("AxeRuleTest", at, now));
                FoundryBlacksmithing.Use(t);
                Assert.Contains(t, FoundryBlacksmithing.Pending);                 // the bonus yield's second item may still come
                // After two uses, matching the 2 passed to Note, the entry is gone.
                FoundryBlacksmithing.Use(t);
                Assert.DoesNotContain(t, FoundryBlacksmithing.Pending);

                // An item BlacksmithingExpanded gives no bonus to isn't counted as given one.
                int given = FoundryBlacksmithing.Given;
                Assert.False(FoundryBlacksmithing.Give(Me, Item("$test_wood", 0L, type: ItemDrop.ItemData.ItemType.Material), "station"));
                Assert.Equal(given, FoundryBlacksmithing.Given);
            }
            finally { FoundryBlacksmithing.Pending.RemoveAll(p => p.Prefab == "SwordRuleTest"); }
        }
    }
}
