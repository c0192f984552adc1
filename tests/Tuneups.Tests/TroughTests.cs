/*
 * Tests the feeding trough changes: troughs take every food, Shift+E takes food out, refusals give
 * a reason, and foods without their own pile show another one. World, also used by TameDigTests,
 * swaps in fresh network singletons and a fresh tame list, holds prefabs and items in an ObjectDB,
 * and loads a ZNetScene when Load is called. Each test builds its items and creatures, calls Load,
 * then puts food into troughs through Put and reads the trough's state, the player's inventory,
 * the counters, the messages and the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Valharvest.Scripts;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;
using Lmty = global::LetMeTameYou.LetMeTameYou;

namespace Tuneups.Tests
{
    public class TroughTests
    {
        // A bit of networked world: its objects' data, the prefabs (under an inactive root, as assets are), the items,
        // the loaded objects once Load runs. Dispose takes it all away and puts back what was there before.
        internal class World : IDisposable
        {
            /// <summary>
            /// These instances are saved so Dispose can put them back.
            /// </summary>
            private readonly ZDOMan m_zdos = ZDOMan.instance;
            private readonly ZRoutedRpc m_rpc = ZRoutedRpc.instance;
            private readonly ZNet m_net = ZNet.instance;
            private readonly Dictionary<string, Lmty.TameConfig> m_tames = Lmty.customTamesList;
            /// <summary>
            /// Every object made with Make is destroyed by Dispose. Prefabs are not listed here
            /// because they go with their root.
            /// </summary>
            private readonly List<GameObject> m_made = new List<GameObject>();
            private readonly GameObject m_prefabs;
            internal readonly ObjectDB Db;
            /// <summary>
            /// Scene is set only by Load.
            /// </summary>
            internal ZNetScene Scene;

            /// <summary>
            /// Each tame is written as "Name:Item,Item"; a string without a colon fails at [1].
            /// </summary>
            internal World(params string[] tames)
            {
                Started.Plugin();
                new ZDOMan();
                new ZRoutedRpc();
                // A new dictionary keeps this world's tames out of the saved list.
                Lmty.customTamesList = new Dictionary<string, Lmty.TameConfig>();
                foreach (string tame in tames) Lmty.customTamesList[tame.Split(':')[0]] = new Lmty.TameConfig { consumeItems = tame.Split(':')[1] };
                m_prefabs = Make("prefabs");
                m_prefabs.SetActive(false);
                Db = Make("_ObjectDB").AddComponent<ObjectDB>();
            }

            internal GameObject Make(string name)
            {
                var go = new GameObject(name);
                m_made.Add(go);
                return go;
            }

            internal GameObject Prefab(string name)
            {
                var go = new GameObject(name);
                go.transform.SetParent(m_prefabs.transform, false);
                return go;
            }

            internal GameObject Item(string name, ItemType type = ItemType.Material, float food = 0f)
            {
                GameObject go = Prefab(name);
                // The stack size is 50 for every item.
                go.AddComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type, m_food = food, m_maxStackSize = 50 };
                Db.m_items.Add(go);
                return go;
            }

            internal GameObject Creature(string name, bool tameable, params GameObject[] eats)
            {
                GameObject go = Prefab(name);
                go.AddComponent<ZNetView>();
                go.AddComponent<Character>().m_name = name;
                go.AddComponent<MonsterAI>().m_consumeItems.AddRange(eats.Select(e => e.GetComponent<ItemDrop>()));
                if (tameable) go.AddComponent<Tameable>();
                return go;
            }

            // The world loads: the scene wakes with its prefabs.
            internal void Load()
            {
                // The scene stays inactive until its prefab list is filled, so it wakes with all
                // of them.
                GameObject go = Make("_NetScene");
                go.SetActive(false);
                Scene = go.AddComponent<ZNetScene>();
                foreach (Transform t in m_prefabs.transform) Scene.m_prefabs.Add(t.gameObject);
                go.SetActive(true);
            }

            /// <summary>
            /// m_instances is private, so it is read through Traverse.
            /// </summary>
            internal Dictionary<ZDO, ZNetView> Loaded => Traverse.Create(Scene).Field<Dictionary<ZDO, ZNetView>>("m_instances").Value;

            internal FeedingTrough Trough(float x)
            {
                GameObject go = Make("piece_feedingtrough");
                go.transform.position = new Vector3(x, 0f, 5f);
                go.AddComponent<ZNetView>();
                return go.AddComponent<FeedingTrough>();
            }

            // Food from the player's hand put into the trough, as the game's use of an item on it does.
            internal static bool Put(FeedingTrough trough, GameObject prefab, int count)
            {
                // The stack and drop prefab are set on the item being put in, as a hand-held item
                // has them.
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_stack = count;
                item.m_dropPrefab = prefab;
                return trough.UseItem(Player.m_localPlayer, item);
            }

            public void Dispose()
            {
                // Loaded creatures are destroyed first, and only if Load ran. The loop goes over a
                // snapshot of the values.
                if (Scene != null) foreach (ZNetView view in Loaded.Values.ToList()) UnityEngine.Object.Destroy(view.gameObject);
                foreach (GameObject go in m_made) UnityEngine.Object.Destroy(go);
                ZDOMan.instance = m_zdos;
                ZRoutedRpc.instance = m_rpc;
                ZNet.instance = m_net;
                Lmty.customTamesList = m_tames;
            }
        }

        private static int Held(string name) =>
            Player.m_localPlayer.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

        [Fact]
        public void TroughsTakeEveryFoodAddLateFoodAndShowANearbyPile()
        {
            // One tame line for Serpent names SerpentMeat and NoSuchFood, which is not an item.
            using var world = new World("Serpent:SerpentMeat,NoSuchFood");
            GameObject barley = world.Item("Barley"), raw = world.Item("RawMeat"), serpent = world.Item("SerpentMeat");
            GameObject cooked = world.Item("CookedMeat", ItemType.Consumable, 40f), thistle = world.Item("Thistle");
            world.Item("Stone");
            world.Creature("Boar", true, barley);
            world.Creature("Wolf", false, raw);
            world.Load();

            // Barley and RawMeat are eaten by prefabs, CookedMeat is food and SerpentMeat comes
            // from the tame list. Thistle has no eater yet, and Stone is neither eaten nor food.
            Assert.Superset(new HashSet<string> { "Barley", "CookedMeat", "RawMeat", "SerpentMeat" }, FeedingTrough.FeedItems);
            Assert.DoesNotContain("Thistle", FeedingTrough.FeedItems);
            Assert.DoesNotContain("Stone", FeedingTrough.FeedItems);
            string status = Started.Run("tuneups").Single(l => l.StartsWith("Troughs take all food"));
            Assert.Contains("on (1 kinds of food before, " + FeedingTrough.FeedItems.Count + " now; 1 from LetMeTameYou's tame list; list made ", status);

            // A creature loaded here eats thistle: put in, it goes on the list and into the trough.
            world.Make("Neck").AddComponent<MonsterAI>().m_consumeItems.Add(thistle.GetComponent<ItemDrop>());
            FeedingTrough first = world.Trough(0f), second = world.Trough(3f);
            Assert.True(World.Put(first, thistle, 3));
            Assert.Equal("Thistle", first.GetFeedItem());
            Assert.Contains("Thistle wasn't on the trough's list yet; added (Neck here eats it).", Started.Log());

            // Cooked meat has no pile of its own: it shows as raw meat's.
            Assert.True(World.Put(second, cooked, 2));
            Assert.Equal("vh_pile_RawMeat", second.m_pile.sharedMaterial.name);
            Assert.True(second.m_pile.gameObject.activeSelf);
        }

        [Fact]
        public void ShiftEOnATroughTakesItsFoodOutASecondLaterUnlessWrittenBack()
        {
            using var world = new World();
            GameObject raw = world.Item("RawMeat");
            world.Creature("Boar", true, raw);
            world.Load();
            FeedingTrough trough = world.Trough(0f);
            // The counters are shared, so only changes from these starting values are checked.
            int had = Held("RawMeat"), taken = TroughTakeOut.Taken, kept = TroughTakeOut.KeptIn;
            // Hovers the trough and holds Shift and E for one frame.
            void ShiftE()
            {
                Player.m_localPlayer.m_hovering = trough.gameObject;
                EngineLoop.Press(KeyCode.LeftShift);
                EngineLoop.Press(KeyCode.E);
                EngineLoop.Frame();
                EngineLoop.Release(KeyCode.E);
                EngineLoop.Release(KeyCode.LeftShift);
                Player.m_localPlayer.m_hovering = null;
            }
            try
            {
                World.Put(trough, raw, 5);
                Assert.Contains("Take out RawMeat", trough.GetHoverText());
                ShiftE();
                // The trough empties at once, but the food reaches the inventory later.
                Assert.Equal(0, trough.GetFeedAmount());
                Assert.Equal(had, Held("RawMeat"));
                // The food has arrived after 55 frames.
                EngineLoop.Frames(55);
                Assert.Equal(had + 5, Held("RawMeat"));
                Assert.Equal(taken + 1, TroughTakeOut.Taken);
                Assert.Contains("$msg_added RawMeat x5", MessageHud.s_shown);

                // Another game writes the trough back from before it was emptied: the food stays in it.
                World.Put(trough, raw, 5);
                ShiftE();
                ZDO zdo = trough.GetComponent<ZNetView>().GetZDO();
                // Writing the fill back into the ZDO stands for another game saving the trough as
                // it was before.
                zdo.Set("vh_fill_item", "RawMeat");
                zdo.Set("vh_fill_amount", 5);
                EngineLoop.Frames(55);
                Assert.Equal(5, trough.GetFeedAmount());
                Assert.Equal(had + 5, Held("RawMeat"));
                Assert.Equal(kept + 1, TroughTakeOut.KeptIn);
                Assert.StartsWith("Nothing came out of the trough", MessageHud.s_shown.Last());
            }
            finally { Player.m_localPlayer.GetInventory().GetAllItems().RemoveAll(i => i.m_shared.m_name == "RawMeat"); }
        }

        [Fact]
        public void ATroughThatRefusesFoodSaysWhy()
        {
            using var world = new World();
            // The fish is food worth 10, which the boar does not eat.
            GameObject raw = world.Item("RawMeat"), fish = world.Item("FishRaw", ItemType.Consumable, 10f), stone = world.Item("Stone");
            world.Creature("Boar", true, raw);
            world.Load();
            FeedingTrough fishy = world.Trough(0f), full = world.Trough(3f), empty = world.Trough(6f);
            World.Put(fishy, fish, 3);
            World.Put(full, raw, 20);

            Assert.False(World.Put(empty, stone, 1));
            Assert.Equal("The trough doesn't take Stone: no animal eats it and it isn't food", MessageHud.s_shown.Last());
            // A refusal for a trough that already holds other food still returns true; the message
            // gives the reason.
            Assert.True(World.Put(fishy, raw, 1));
            Assert.StartsWith("The trough holds FishRaw; take it out first (", MessageHud.s_shown.Last());
            Assert.True(World.Put(full, raw, 1));
            Assert.Equal("The trough is full (20 RawMeat)", MessageHud.s_shown.Last());
            // The refused puts left both troughs as they were.
            Assert.Equal(3, fishy.GetFeedAmount());
            Assert.Equal(20, full.GetFeedAmount());
        }

        [Fact]
        public void DecideAndFallbackPile()
        {
            // PutBack comes only in the middle case, where the first flag is set, the second is
            // clear and the trough holds the same item that was taken out; the other two cases
            // Give.
            Assert.Equal(TroughTakeOut.Outcome.Give, TroughTakeOut.Decide(false, false, "", 0, "RawMeat", 5));
            Assert.Equal(TroughTakeOut.Outcome.PutBack, TroughTakeOut.Decide(true, false, "RawMeat", 0, "RawMeat", 5));
            Assert.Equal(TroughTakeOut.Outcome.Give, TroughTakeOut.Decide(true, true, "FishRaw", 3, "RawMeat", 5));

            // Each food without a pile of its own maps to a similar food's pile.
            Assert.Equal(new[] { "CarrotSeeds", "Mushroom", "Raspberry", "FishRaw", "Sausages", "Barley" },
                new[] { "TurnipSeeds", "Pufferfish", "Blueberries", "FishCooked", "BloodSausage", "Bread" }.Select(TroughAllFood.FallbackPile));
            // An empty name gets no pile.
            Assert.Null(TroughAllFood.FallbackPile(""));
        }
    }
}
