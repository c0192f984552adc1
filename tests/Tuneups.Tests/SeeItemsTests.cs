/*
 * Tests the seeitems console command in the same loaded world: loose drops first with object
 * search off, then chests, pickables and deposits with it on, including saved chests not loaded.
 * World translates the names, registers the item prefabs in ObjectDB and spawns everything at
 * fixed offsets from the player, so every distance in the replies can be traced. SummaryRules
 * calls the helpers that split the nearest markers between items and objects, word the labels and
 * clamp the radius. Each test puts its settings back and clears the markers in finally.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using Around = Tuneups.Tests.SeeCreaturesTests.Around;

namespace Tuneups.Tests
{
    // Issue 5: the console command seeitems and "seeitems finds objects too".
    public class SeeItemsTests
    {
        private const string Marker = "sylero_tuneups_seeitems_marker";

        // Loose items, chests (one holding wood), a stone pickable and two ore deposits around the player.
        private static Around World()
        {
            // Key and text pairs, so $item_wood shows as Wood and the deposits keep their two-word
            // names.
            var world = new Around("item_wood", "Wood", "item_stone", "Stone", "piece_chestwood", "Chest",
                "piece_deposit_copper", "Copper deposit", "piece_deposit_tin", "Tin deposit");
            GameObject wood = world.Prefab("Wood"), stone = world.Prefab("Stone"), chest = world.Prefab("piece_chest");
            foreach (GameObject item in new[] { wood, stone })
            {
                // Each item's name is $item_ plus its lower-cased prefab name, matching the
                // translations above; a stack can hold 50.
                item.AddComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + item.name.ToLower(), m_maxStackSize = 50 };
                world.Db.m_items.Add(item);
            }
            chest.AddComponent<Container>().m_name = "$piece_chestwood";
            chest.AddComponent<Piece>().m_name = "$piece_chestwood";
            // The pickable yields stone, and the two rocks are known only by their hover text.
            world.Prefab("Pickable_Stone").AddComponent<Pickable>().m_itemPrefab = stone;
            world.Prefab("rock4_copper").AddComponent<HoverText>().m_text = "$piece_deposit_copper";
            world.Prefab("rock4_tin").AddComponent<HoverText>().m_text = "$piece_deposit_tin";

            // One pile of 10 wood 12 m north, and two single stones 8 m south and 20 m west.
            world.Spawn<ItemDrop>(wood, 0f, 12f).m_itemData.m_stack = 10;
            world.Spawn<ItemDrop>(stone, 0f, -8f);
            world.Spawn<ItemDrop>(stone, -20f, 0f);
            // The chests at (10, 10) and (−15, 15) are about 14.1 and 21.2 m away. Only the second
            // holds anything: 30 wood, cloned from the prefab's item data.
            world.Spawn<Container>(chest, 10f, 10f);
            ItemDrop.ItemData held = wood.GetComponent<ItemDrop>().m_itemData.Clone();
            held.m_stack = 30;
            world.Spawn<Container>(chest, -15f, 15f).GetInventory().AddItem(held);
            // The pickable is 30 m south, and the deposits 40 m east and west.
            world.Spawn<Pickable>(world.Scene.GetPrefab("Pickable_Stone"), 0f, -30f);
            world.Spawn<HoverText>(world.Scene.GetPrefab("rock4_copper"), 40f, 0f);
            world.Spawn<HoverText>(world.Scene.GetPrefab("rock4_tin"), -40f, 0f);
            return world;
        }

        [Fact]
        public void SeeitemsMarksLooseItems()
        {
            using Around world = World();
            // With object search off, chests, the pickable and the deposits stay out of the
            // counts.
            SeeObjects.Setting.Value = false;
            try
            {
                Assert.Equal(new[] { "seeitems: wood within 100 m: found 1 (10 items in all): Wood 10. Nearest: Wood ×10, 12 m north." }, Started.Run("seeitems wood"));
                Assert.Equal(new[] { "Wood ×10  12 m" }, Around.Labels(Marker));
                // Wood 10 plus two single stones make 12 items in 3 piles; the nearest is the
                // stone 8 m south.
                Assert.Equal(new[] { "seeitems: wood, stone within 50 m: found 3 (12 items in all): Stone 2 in 2 piles, Wood 10. Nearest: Stone, 8.0 m south. (Replaces wood.)" },
                    Started.Run("seeitems wood stone 50"));
                // Labels sort as strings, so "20 m" comes before "8 m".
                Assert.Equal(new[] { "Stone  20 m", "Stone  8 m", "Wood ×10  12 m" }, Around.Labels(Marker));
                Assert.StartsWith("seeitems: every item within 100 m: found 3 (12 items in all)", Started.Run("seeitems all")[0]);
                Assert.Equal(new[] { "seeitems: markers cleared (were on every item)." }, Started.Run("seeitems off"));
                Assert.Empty(Around.Orbs(Marker));
                Assert.Equal(new[] { "seeitems: no name to look for (a name or all goes before the radius). Usage: " + SeeItems.Usage }, Started.Run("seeitems 50"));

                Started.Run("seeitems wood");
                // Turning the command's setting off removes its markers and the command itself.
                DevCommands.SeeItemsSetting.Value = false;
                Assert.Empty(Around.Orbs(Marker));
                Assert.Equal(new[] { "Unknown command: seeitems" }, Started.Run("seeitems wood"));
            }
            finally
            {
                DevCommands.SeeItemsSetting.Value = true;
                SeeObjects.Setting.Value = true;
                Started.Run("seeitems off");
            }
        }

        [Fact]
        public void SeeitemsFindsObjectsTooLoadedAndSaved()
        {
            using Around world = World();
            try
            {
                // Both loaded chests are found as objects, at 14 and 21 m.
                Assert.Contains("2 objects (2 loaded, 0 not loaded): Chest 2", Started.Run("seeitems chest")[0]);
                Assert.Equal(new[] { "Chest  14 m", "Chest  21 m" }, Around.Labels(Marker));

                string said = Started.Run("seeitems wood")[0];
                // Wood is found loose and in the second chest, whose label lists what it holds.
                Assert.Contains("1 loose piles loaded (10 items: Wood 10); no objects; 1 chest holding it (nearest: Chest: 30 Wood)", said);
                Assert.Equal(new[] { "Chest: 30 Wood  21 m", "Wood ×10  12 m" }, Around.Labels(Marker));
                // A new marker colour takes at once, the chest's label included.
                DevCommands.ItemColor.Value = Color.white;
                Assert.All(Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).Where(t => t.gameObject.name == Marker + "_label"), t => Assert.True(t.color == Color.white));

                // A multi-word object name stays one name.
                Assert.Contains("copper deposit within 100 m: no loose items loaded; 1 objects (1 loaded, 0 not loaded): Copper deposit 1;", Started.Run("seeitems copper deposit")[0]);

                // The host finds saved chests that aren't loaded, and its sweep of them comes round again.
                ZDOMan.instance.CreateNewZDO(world.Me + new Vector3(300f, 0f, 0f), "piece_chest".GetStableHashCode());
                // A radius of 600 takes in the chest 300 m east, which exists only as a saved
                // object.
                Assert.Contains("3 objects (2 loaded, 1 not loaded): Chest 3", Started.Run("seeitems chest 600")[0]);
                Assert.Contains("Chest (not loaded)  300 m", Around.Labels(Marker));
                ZDOMan.instance.CreateNewZDO(world.Me + new Vector3(0f, 0f, 400f), "piece_chest".GetStableHashCode());
                // The second unloaded chest is made after the search, so frames have to run before
                // the sweep reaches it.
                EngineLoop.Frames(160);
                Assert.Contains("Chest (not loaded)  400 m", Around.Labels(Marker));
                // The status counts all four chests now marked.
                Assert.Contains("seeitems console command: added (marking chest within 600 m: 4 marked now)", Started.Run("tuneups"));

                // Turned off, the objects' markers go.
                SeeObjects.Setting.Value = false;
                Assert.Empty(Around.Orbs(Marker));
            }
            finally
            {
                // The colour and setting are put back and the markers cleared for the tests that
                // follow.
                DevCommands.ItemColor.Value = DevCommands.DefaultItemColor;
                SeeObjects.Setting.Value = true;
                Started.Run("seeitems off");
            }
        }

        // How the nearest markers are shared, what the labels say, and the radius limits.
        [Fact]
        public void SummaryRules()
        {
            // The number beside each item is compared in one order with the objects' D2.
            var items = new List<KeyValuePair<ItemDrop, float>> { new(null, 4f), new(null, 9f) };
            var objects = new List<SeeObjects.Hit> { new SeeObjects.Hit { D2 = 1f }, new SeeObjects.Hit { D2 = 16f } };
            // Three markers go to the nearest: object 1, item 4 and item 9, so two items are kept
            // and one object is taken.
            Assert.Equal(2, SeeItems.Share(items, objects, 3, out int taken));
            Assert.Equal(1, taken);
            // With one marker and a tie at 4, the item wins and no object is taken.
            Assert.Equal(1, SeeItems.Share(items, new List<SeeObjects.Hit> { new SeeObjects.Hit { D2 = 4f } }, 1, out taken));
            Assert.Equal(0, taken);

            // The label is made from the count, the loaded state and the rounded distance.
            Assert.Equal("Chest ×2 (not loaded)  25 m", SeeObjects.LabelText("Chest", 2, false, 25f));
            Assert.Equal("Chest: 30 Iron, 2 Wood  25 m", SeeObjects.HoldsLabel("Chest", SeeObjects.HeldText(new[] { KeyValuePair.Create("Iron", 30), KeyValuePair.Create("Wood", 2) }), 25f));

            // A named search with objects on may reach 2000, so 3000 is clamped to 2000. "all",
            // and any search with objects off, stop at 500.
            SeeItems.ParseArgs(new[] { "seeitems", "wood", "3000" }, 100f, true, out _, out _, out float radius, out _, out _);
            Assert.Equal(2000f, radius);
            SeeItems.ParseArgs(new[] { "seeitems", "all", "1000" }, 100f, true, out _, out _, out radius, out _, out _);
            Assert.Equal(500f, radius);
            SeeItems.ParseArgs(new[] { "seeitems", "wood", "1000" }, 100f, false, out _, out _, out radius, out _, out _);
            Assert.Equal(500f, radius);
        }
    }
}
