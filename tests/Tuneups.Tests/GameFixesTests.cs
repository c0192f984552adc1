/*
 * Checks three game fixes through the running plugin. The first offers recipes and pieces of every
 * season all year. The second carries the Rested effect across a logout. The third takes raw food
 * back off a cooking station with Shift+E. The static helpers build prefabs under an inactive
 * holder, item prefabs, and an ObjectDB woken only once filled; other test classes use them too.
 * Kitchen sets up a cooking station with raw and cooked items for the take-back tests. Private
 * game members are reached through Harmony's AccessTools. Each test restores the settings, local
 * player and objects it changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tuneups.Tests
{
    // Issue 17: seasonal items all year, keep rested between sessions, take back raw food.
    public class GameFixesTests
    {
        /// <summary>
        /// Reads and writes StatusEffect's private m_time, the time the effect has run, to set
        /// Rested to 450 s and check it after loading.
        /// </summary>
        private static readonly AccessTools.FieldRef<StatusEffect, float> s_time = AccessTools.FieldRefAccess<StatusEffect, float>("m_time");

        // Prefabs as the game keeps them: under an inactive holder, so only their copies wake.
        internal static GameObject Prefab(GameObject holder, string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            foreach (Type t in components) go.AddComponent(t);
            return go;
        }

        internal static GameObject Holder()
        {
            var holder = new GameObject("prefabs");
            // Inactive, so everything parented under it is inactive in the hierarchy too.
            holder.SetActive(false);
            return holder;
        }

        internal static GameObject Item(GameObject holder, string name, string shown = "")
        {
            // The components every item prefab here has: net view, body, collider and ItemDrop.
            // shown becomes the item's display name and is empty unless given.
            GameObject go = Prefab(holder, name, typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), typeof(ItemDrop));
            go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = shown;
            return go;
        }

        // The game's ObjectDB waking as a world loads.
        internal static ObjectDB Database(IEnumerable<GameObject> items, params StatusEffect[] effects)
        {
            var go = new GameObject("ObjectDB");
            // Inactive while its lists are filled, so its Awake sees every item and status effect
            // when it is activated.
            go.SetActive(false);
            ObjectDB db = go.AddComponent<ObjectDB>();
            db.m_items.AddRange(items);
            db.m_StatusEffects.AddRange(effects);
            go.SetActive(true);
            return db;
        }

        /// <summary>
        /// Runs the player's private season update through reflection.
        /// </summary>
        private static void Season(Player player) => AccessTools.Method(typeof(Player), "UpdateCurrentSeason").Invoke(player, null);

        [Fact]
        public void SeasonalItemsAreOfferedAllYearAndOnlyThoseGoBackWhenTurnedOff()
        {
            Started.Plugin();
            Player player = Player.m_localPlayer;
            // The player's private list of seasonal groups, taken by reference so groups added to
            // it are seen by the game's season code.
            List<SeasonalItemGroup> groups = AccessTools.FieldRefAccess<Player, List<SeasonalItemGroup>>("m_seasonalItemGroups")(player);
            GameObject holder = Holder();
            var yule = new SeasonalItemGroup { name = "Yule", Recipes = { new Recipe(), new Recipe() } };
            yule.Pieces.Add(Prefab(holder, "piece_xmastree", typeof(Piece)));
            // Midsummer is in season and Yule isn't, so only Yule's two recipes and one piece
            // depend on the setting.
            var summer = new SeasonalItemGroup { name = "Midsummer", m_inSeason = true, Recipes = { new Recipe() } };
            groups.AddRange(new[] { yule, summer });
            ObjectDB db = Database(new GameObject[0]);
            db.m_recipes.AddRange(yule.Recipes.Concat(summer.Recipes));
            Player next = null;
            try
            {
                Season(player);
                // With the setting still off, the season update leaves the out-of-season Yule
                // recipes disabled.
                Assert.False(yule.Recipes[0].m_enabled);

                TuneupsPlugin.Seasonal.Value = true;
                Assert.Contains("Seasonal items all year: on (2 recipes and 1 building pieces from 2 seasons)", Started.Run("tuneups"));
                Season(player);   // the game's season update doesn't take them away again
                Assert.True(yule.Recipes.All(r => r.m_enabled) && yule.Pieces[0].GetComponent<Piece>().m_enabled);
                // Three known recipes: Yule's two and Midsummer's one.
                Assert.Equal(3, player.m_knownRecipes.Count);

                // A new local player gets its lists 3 s after it appears.
                next = new GameObject("Player").AddComponent<Player>();
                Player.m_localPlayer = next;
                // At 0.02 s a frame, 100 frames are 2 s, short of the 3 s wait; 60 more reach 3.2
                // s.
                EngineLoop.Frames(100);
                Assert.Empty(next.m_knownRecipes);
                EngineLoop.Frames(60);
                Assert.Equal(3, next.m_knownRecipes.Count);
                // The game's season update refreshing a new player ends its wait: the next new one still waits.
                Player.m_localPlayer = player;
                EngineLoop.Frame();
                Season(player);
                EngineLoop.Frames(160);
                // The recipes are cleared so that any new refill would show; an empty list one
                // frame after it becomes local player again proves it waits anew.
                next.m_knownRecipes.Clear();
                Player.m_localPlayer = next;
                EngineLoop.Frame();
                Assert.Empty(next.m_knownRecipes);
                Player.m_localPlayer = player;

                TuneupsPlugin.Seasonal.Value = false;
                // Turning off disables only the out-of-season Yule items; Midsummer keeps its
                // recipe, and the known list shrinks to it.
                Assert.False(yule.Recipes.Any(r => r.m_enabled) || yule.Pieces[0].GetComponent<Piece>().m_enabled);
                Assert.True(summer.Recipes[0].m_enabled);
                Assert.Equal(summer.Recipes, player.m_knownRecipes);
                Assert.Contains("Seasonal items all year: off: turned off in the settings", Started.Run("tuneups"));
            }
            finally
            {
                // Seasonal stays off after this test, unlike the other settings here, which are
                // set back to true.
                TuneupsPlugin.Seasonal.Value = false;
                Player.m_localPlayer = player;
                groups.Remove(yule);
                groups.Remove(summer);
                if (next != null) Object.Destroy(next.gameObject);
                Object.Destroy(db.gameObject);
                Object.Destroy(holder);
            }
        }

        // One session: a character with Rested (450 s of 600 s run) is saved (after dying, or not) and logs out; a new
        // session starts and the character loads and spawns. Its Rested then, or null.
        private static StatusEffect RestedAfterNextSession(bool died)
        {
            // Rested lasts 600 s, and the ObjectDB holds it so loading can create it again.
            var rested = new StatusEffect { m_name = "Rested", m_nameHash = SEMan.s_statusEffectRested, m_ttl = 600f };
            ObjectDB db = Database(new GameObject[0], rested);
            Player before = Player.m_localPlayer;
            var made = new List<GameObject>();
            try
            {
                Player player = new GameObject("Player").AddComponent<Player>();
                made.Add(player.gameObject);
                Player.m_localPlayer = player;
                // Rested is added and its run time set to 450 s, leaving 150 s.
                s_time(player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true)) = 450f;
                // Death runs before saving, so the save is the one made after dying.
                if (died) AccessTools.Method(typeof(Player), "OnDeath").Invoke(player, null);
                var save = new ZPackage();
                player.Save(save);
                Object.Destroy(player.gameObject);

                var game = new GameObject("Game");
                made.Add(game);
                game.AddComponent<Game>();
                EngineLoop.Frame();   // Game.Start
                Player again = new GameObject("Player").AddComponent<Player>();
                made.Add(again.gameObject);
                Player.m_localPlayer = again;
                // Load and then OnSpawned is the order a joining character goes through; the
                // restore is checked after both.
                again.Load(save);
                again.OnSpawned(false);
                // The saved rested value is removed once it has been used, so it can't be restored
                // a second time.
                Assert.False(again.m_customData.ContainsKey("sylero_tuneups_rested"));
                return again.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested);
            }
            finally
            {
                made.ForEach(Object.Destroy);
                Object.Destroy(db.gameObject);
                Player.m_localPlayer = before;
            }
        }

        [Fact]
        public void RestedIsKeptBetweenSessionsButNotAfterDeath()
        {
            Started.Plugin();
            int restored = KeepRested.Restored;

            StatusEffect rested = RestedAfterNextSession(died: false);
            // The same 600 s length and 450 s run as before logging out, so 150 s are still left.
            Assert.Equal(600f, rested.m_ttl);
            Assert.Equal(450f, s_time(rested));
            Assert.Equal(restored + 1, KeepRested.Restored);
            Assert.Contains("Keep rested between sessions: on (rested again after logging in)", Started.Run("tuneups"));

            // After a death no Rested comes back, and the count of restores doesn't grow.
            Assert.Null(RestedAfterNextSession(died: true));
            Assert.Equal(restored + 1, KeepRested.Restored);

            try
            {
                TuneupsPlugin.Rested.Value = false;
                Assert.Contains("Keep rested between sessions: off: turned off in the settings", Started.Run("tuneups"));
            }
            finally { TuneupsPlugin.Rested.Value = true; }
        }

        [Theory]
        [InlineData("600;599")]      // less than a second left
        [InlineData("100001;5")]
        [InlineData("600;-1")]
        [InlineData("NaN;1")]
        [InlineData("600")]
        [InlineData("600,5;1")]
        [InlineData("")]
        public void SavedRestedTimeIsntReadBackWhenNotSensible(string text)
        {
            // Each text is a saved rested value that Read must reject. The value is two numbers
            // split by ';', length then time run, as "600;599" with under a second left shows. A
            // too-long length, a negative or NaN value, a single number, a comma decimal and empty
            // text all fail.
            Assert.False(KeepRested.Read(text, out _, out _));
        }

        internal sealed class Kitchen : IDisposable
        {
            /// <summary>
            /// Each kitchen gets its own inactive holder, destroyed with it.
            /// </summary>
            internal readonly GameObject Holder = GameFixesTests.Holder();
            internal readonly GameObject Raw, Fish;
            internal readonly ObjectDB Db;
            internal readonly CookingStation Station;

            /// <summary>
            /// Builds a station at the given place with slots 0.4 m apart that turns raw meat and
            /// raw fish into cooked meat in 30 s, with an ObjectDB holding all three items.
            /// </summary>
            internal Kitchen(Vector3 at, int slots)
            {
                Raw = Item(Holder, "RawMeat", "Raw meat");
                Fish = Item(Holder, "FishRaw", "Raw fish");
                GameObject cooked = Item(Holder, "CookedMeat", "Cooked meat");
                Db = Database(new[] { Raw, Fish, cooked });
                var go = new GameObject("piece_cookingstation");
                // Configured while inactive, so the station's Awake sees its net view, slots and
                // conversions.
                go.SetActive(false);
                go.transform.position = at;
                go.AddComponent<ZNetView>();
                Station = go.AddComponent<CookingStation>();
                Station.m_name = "Cooking station";
                Station.m_slots = Enumerable.Range(0, slots).Select(i =>
                {
                    Transform slot = new GameObject("slot" + i).transform;
                    slot.SetParent(go.transform, false);
                    slot.localPosition = new Vector3(0f, 0.5f, i * 0.4f);
                    return slot;
                }).ToArray();
                foreach (GameObject from in new[] { Raw, Fish })
                    Station.m_conversion.Add(new CookingStation.ItemConversion { m_from = from.GetComponent<ItemDrop>(), m_to = cooked.GetComponent<ItemDrop>(), m_cookTime = 30f });
                go.SetActive(true);
            }

            /// <summary>
            /// Calls the station's private SetSlot to put an item name, its cooking time so far and
            /// a status straight into a slot; the last argument is false.
            /// </summary>
            internal void Set(int slot, string item, float cooked, CookingStation.Status status = CookingStation.Status.NotDone) =>
                AccessTools.Method(typeof(CookingStation), "SetSlot").Invoke(Station, new object[] { slot, item, cooked, status, false });

            public void Dispose()
            {
                Object.Destroy(Station.gameObject);
                Object.Destroy(Db.gameObject);
                Object.Destroy(Holder);
            }
        }

        [Fact]
        public void ShiftEOnACookingStationTakesBackTheLeastCookedRawFood()
        {
            Started.Plugin();
            Player player = Player.m_localPlayer;
            using var kitchen = new Kitchen(new Vector3(3f, 0f, 0f), 2);
            CookingStation station = kitchen.Station;
            ItemDrop.ItemData meat = kitchen.Raw.GetComponent<ItemDrop>().m_itemData.Clone();
            meat.m_dropPrefab = kitchen.Raw;
            // Two raw meats, one for each of the two slots.
            meat.m_stack = 2;
            player.GetInventory().AddItem(meat);
            ItemDrop drop = null;
            GameObject ward = null;
            int taken = TakeBackFood.Taken;
            try
            {
                // Two raw meats put on with E, 15 s apart: 20 s and 5 s of cooking.
                Assert.True(station.Interact(player, false, false));
                // 750 frames at 0.02 s are 15 s, and the 250 frames after the second meat are 5 s.
                EngineLoop.Frames(750);
                Assert.True(station.Interact(player, false, false));
                EngineLoop.Frames(250);
                // The hover text offers the take-back using the raw item's shown name.
                Assert.EndsWith("Take back Raw meat", station.GetHoverText());

                ward = new GameObject("guard_stone");
                ward.transform.position = station.transform.position;
                ward.AddComponent<PrivateArea>();
                // Inside a ward the Shift+E interaction still returns true but takes nothing back.
                Assert.True(station.Interact(player, false, true));
                Assert.Equal(taken, TakeBackFood.Taken);
                Object.Destroy(ward);

                // Without the ward, the meat cooked least, 5 s in slot 1, comes off, and slot 0
                // keeps the 20 s one.
                Assert.True(station.Interact(player, false, true));
                Assert.Equal(taken + 1, TakeBackFood.Taken);
                Assert.NotNull(station.m_slots[0].Find("RawMeat"));
                Assert.Equal(0, station.m_slots[1].childCount);
                drop = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single(d => d.name == "RawMeat(Clone)");
                Assert.True(drop.GetComponent<Rigidbody>().linearVelocity.x < 0f);   // towards the player
                Assert.Contains($"Take back raw food: on ({TakeBackFood.Taken} taken back this session)", Started.Run("tuneups"));
                // The log line gives the station's x and z, the zero-based slot and the whole
                // seconds cooked.
                Assert.Contains("Take back raw food: RawMeat taken off the Cooking station at (3, 0) from slot 1 after 5 s of cooking.", Started.Log());

                TuneupsPlugin.TakeBack.Value = false;
                Assert.Contains("Take back raw food: off: turned off in the settings", Started.Run("tuneups"));
            }
            finally
            {
                TuneupsPlugin.TakeBack.Value = true;
                if (ward != null) Object.Destroy(ward);
                if (drop != null) Object.Destroy(drop.gameObject);
                // Removes the meat's data from the inventory list directly.
                player.GetInventory().GetAllItems().Remove(meat);
            }
        }

        [Fact]
        public void TheRawFoodCookedLeastIsTheOneTakenBack()
        {
            Started.Plugin();
            using var kitchen = new Kitchen(new Vector3(-40f, 0f, 0f), 5);
            // -1 while no slot holds raw food.
            Assert.Equal(-1, TakeBackFood.NewestRaw(kitchen.Station, out _, out _, out _));
            kitchen.Set(0, "RawMeat", 12f);
            kitchen.Set(1, "CookedMeat", 0f, CookingStation.Status.Done);   // done: E takes it
            kitchen.Set(2, "Stone", 0f);                                     // nothing the station cooks
            kitchen.Set(3, "FishRaw", 3f);
            kitchen.Set(4, "RawMeat", 3f);                                   // a tie goes to the lower slot
            // The 12 s raw meat loses to the 3 s items, and the done slot 1 and the stone in slot
            // 2 are passed over, leaving slot 3.
            Assert.Equal(3, TakeBackFood.NewestRaw(kitchen.Station, out string item, out float cooked, out _));
            Assert.Equal(("FishRaw", 3f), (item, cooked));
        }
    }
}
