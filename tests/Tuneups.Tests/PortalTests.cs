/*
 * Builds a small big-map scene in a running engine loop and drives TargetPortal's favourite list
 * through it. World makes portals as saved objects with per-zone biomes, writes the player's
 * '|'-joined favourite keys and adds the key-hint hierarchy. Open switches the map to large mode
 * and runs frames so the pins and the list get made. Tests then send pointer events to rows and
 * check the stored string, pin sprites and sizes, the log and the tuneups status line, while
 * Reorder, Check and the setting migrations are called directly. World restores the engine
 * singletons it replaced in Dispose, and changed settings are reset in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using TP = TargetPortal.Map;
using Row = Tuneups.PortalFavorites.Row;

namespace Tuneups.Tests
{
    // TargetPortal's favourite list on the big map: reordering by dragging, clicking a name, favourite pins, the status
    // line and the right-click log.
    public class PortalTests
    {
        // The game's map with its key hints, portals (biomes set per zone), the player's stored favourites; Open opens
        // the big map, as the game does, and TargetPortal makes its pins and its list. Dispose takes it all away.
        internal sealed class World : IDisposable
        {
            /// <summary>
            /// The singletons are captured before the constructor replaces them, so Dispose can
            /// restore whatever was there before this world.
            /// </summary>
            private readonly ZDOMan m_zdos = ZDOMan.instance;
            private readonly ZNet m_net = ZNet.instance;
            private readonly WorldGenerator m_world = WorldGenerator.instance;
            internal readonly Minimap Map;
            /// <summary>
            /// Maps each portal's name to its key, which is the position string used in the stored
            /// favourites.
            /// </summary>
            internal readonly Dictionary<string, string> Keys = new Dictionary<string, string>();

            internal World(float height = 1080f)
            {
                Started.Plugin();
                // New instances take over the shared ZDOMan and WorldGenerator, so this world's
                // portals and zone biomes don't mix with another test's.
                new ZDOMan();
                new WorldGenerator();
                Map = new GameObject("Minimap").AddComponent<Minimap>();
                Map.m_largeRoot = new GameObject("large", typeof(RectTransform));
                Map.m_largeRoot.transform.SetParent(Map.transform, false);
                ((RectTransform)Map.m_largeRoot.transform).sizeDelta = new Vector2(1920f, height);
                Transform parent = Map.m_largeRoot.transform;
                // Each name is created under the previous one, giving the nested
                // KeyHints/keyboard_hints/AddPin path. AddPin then gets a horizontal layout, a
                // hint image and an 18-point Label.
                foreach (string name in new[] { "KeyHints", "keyboard_hints", "AddPin" })
                {
                    var go = new GameObject(name, typeof(RectTransform));
                    go.transform.SetParent(parent, false);
                    parent = go.transform;
                }
                parent.gameObject.AddComponent<HorizontalLayoutGroup>();
                new GameObject("keyboard_hint", typeof(RectTransform), typeof(Image)).transform.SetParent(parent, false);
                var label = new GameObject("Label", typeof(RectTransform));
                label.AddComponent<TextMeshProUGUI>().fontSize = 18f;
                label.transform.SetParent(parent, false);
            }

            // A portal named name at (x, z), in its zone's biome; its key is its stored position.
            internal string Portal(string name, float x, float z, Heightmap.Biome biome)
            {
                // Made with the "portal_wood" prefab hash so it counts as a portal; its tag holds
                // the name the list shows.
                ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x, 0f, z), "portal_wood".GetStableHashCode());
                zdo.Set("tag", name);
                Vector2s zone = ZoneSystem.GetZone(zdo.GetPosition());
                // The biome is set for the portal's whole zone, so two portals in one zone, like
                // Alpha and Beta, must be given the same biome.
                WorldGenerator.instance.m_zoneBiomes[new Vector2i(zone.x, zone.y)] = biome;
                // The key is the saved position's ToString, the same form Favorites joins into the
                // stored string.
                return Keys[name] = zdo.GetPosition().ToString();
            }

            internal string Stored
            {
                // Gives null when the player has nothing stored under the favourites key.
                get => Player.m_localPlayer.m_customData.TryGetValue(PortalFavorites.DataKey, out string s) ? s : null;
                set => Player.m_localPlayer.m_customData[PortalFavorites.DataKey] = value;
            }

            /// <summary>
            /// Joins the named portals' keys with '|' in the given order; an unknown name throws.
            /// </summary>
            internal void Favorites(params string[] names) => Stored = string.Join("|", names.Select(n => Keys[n]));

            internal void Open()
            {
                Map.SetMapMode(Minimap.MapMode.Large);
                // Three frames let the map and TargetPortal build the pins and the list before a
                // test looks.
                EngineLoop.Frames(3);
            }

            /// <summary>
            /// Direct children of the list, including hidden rows and rows removed but not yet
            /// destroyed.
            /// </summary>
            internal List<Transform> Children => TP.favoriteList.transform.Cast<Transform>().ToList();

            /// <summary>
            /// Throws when no row carries a pin of that name.
            /// </summary>
            internal Row Row(string name) => Children.Select(t => t.GetComponent<Row>())
                .First(r => r != null && r.Pin.m_name == name);

            internal Minimap.PinData Pin(string name) => Map.m_pins.First(p => p.m_name == name);

            public void Dispose()
            {
                // Closing the map first lets close-time code run while the map still exists.
                Map.SetMapMode(Minimap.MapMode.None);
                UnityEngine.Object.Destroy(Map.gameObject);
                Player.m_localPlayer.m_customData.Remove(PortalFavorites.DataKey);
                ZInput.pointerPosition = Vector2.zero;
                ZDOMan.instance = m_zdos;
                ZNet.instance = m_net;
                WorldGenerator.instance = m_world;
                // Cleared rather than restored, because its object was just destroyed.
                Minimap.instance = null;
                // Destroy takes effect at the end of a frame, so these frames make sure the map's
                // objects are gone before the next test.
                EngineLoop.Frames(2);
            }
        }

        /// <summary>
        /// Carries only the button and screen position; no event system is attached.
        /// </summary>
        internal static PointerEventData Pointer(PointerEventData.InputButton button, Vector2 at = default) =>
            new PointerEventData(null) { button = button, position = at };

        // Two portals in the Meadows and one in the Black Forest, all three favourites, and one more portal.
        private static World Three()
        {
            var world = new World();
            world.Portal("Alpha", 0f, 0f, Heightmap.Biome.Meadows);
            world.Portal("Beta", 10f, 0f, Heightmap.Biome.Meadows);
            world.Portal("Cave", 200f, 0f, Heightmap.Biome.BlackForest);
            // Dock is in the Ocean and isn't a favourite, so its plain pin is there to compare
            // against.
            world.Portal("Dock", 600f, 0f, Heightmap.Biome.Ocean);
            world.Favorites("Alpha", "Beta", "Cave");
            world.Open();
            return world;
        }

        // A drag from the row's place to where another row is, as the event system sends it.
        private static void Drag(Row row, Row onto)
        {
            // Dropped at the target row's position plus a small offset (5 right, 2 down) so the
            // drop point falls inside that row.
            PointerEventData e = Pointer(PointerEventData.InputButton.Left, onto.transform.position + new Vector3(5f, -2f, 0f));
            ((IInitializePotentialDragHandler)row).OnInitializePotentialDrag(e);
            ((IBeginDragHandler)row).OnBeginDrag(e);
            ((IDragHandler)row).OnDrag(e);
            ((IEndDragHandler)row).OnEndDrag(e);
        }

        [Fact]
        public void DraggingAFavoriteAboveAnotherOfItsBiomeSwapsThemAndNotAcrossBiomes()
        {
            using World world = Three();
            // Beta and Alpha are both in Meadows, so dropping Beta on Alpha swaps them in the
            // stored string and in the sibling order.
            Drag(world.Row("Beta"), world.Row("Alpha"));
            string swapped = string.Join("|", world.Keys["Beta"], world.Keys["Alpha"], world.Keys["Cave"]);
            Assert.Equal(swapped, world.Stored);
            Assert.True(world.Row("Beta").transform.GetSiblingIndex() < world.Row("Alpha").transform.GetSiblingIndex());
            // Cave is in the BlackForest, so dropping it on a Meadows row leaves the stored order
            // as it was.
            Drag(world.Row("Cave"), world.Row("Beta"));
            Assert.Equal(swapped, world.Stored);
            // The log gives places counted from 1 within the biome.
            Assert.Contains("moved 'Beta' from place 2 to place 1 in Meadows; Meadows is now 'Beta', 'Alpha'", Started.Log());
            Assert.Contains("drag of 'Cave' ended where it started (place 1 in BlackForest); it was dragged past its biome's heading", Started.Log());
        }

        [Fact]
        public void ARightClickOnANameTakesTheFavoriteOffAsOnItsIcon()
        {
            using World world = Three();
            // The counter is static and shared across tests, so the check is against its value
            // before this click.
            int clicks = PortalFavorites.NameClicks;
            GameObject name = world.Row("Cave").Label.gameObject;
            // The right click on the Label is expected to do what a right click on the portal's
            // icon does.
            ExecuteEvents.Execute(name, Pointer(PointerEventData.InputButton.Right), ExecuteEvents.pointerClickHandler);
            Assert.Equal(world.Keys["Alpha"] + "|" + world.Keys["Beta"], world.Stored);
            Assert.Equal(clicks + 1, PortalFavorites.NameClicks);
            // A removed row can stay in the hierarchy until destroyed, so only rows not marked
            // Dead count.
            Assert.DoesNotContain(world.Children, t => t.GetComponent<Row>() is Row r && !r.Dead && r.Pin.m_name == "Cave");
            Assert.Contains("Right click on the name 'Cave': passed to TargetPortal's click on its icon.", Started.Log());
        }

        [Fact]
        public void FavoritePinsGetTheColourAndSizeAfterThePinPassAndRepaintOnAChange()
        {
            using World world = Three();
            try
            {
                // A highlighted pin's sprite is named after the original with a prefix, while the
                // non-favourite Dock keeps the original.
                Assert.Equal("Tuneups favorite TargetPortal portal", world.Pin("Alpha").m_iconElement.sprite.name);
                Assert.Equal("TargetPortal portal", world.Pin("Dock").m_iconElement.sprite.name);
                // Kept so the test can show that a setting change swaps in a different sprite
                // object.
                Sprite before = world.Pin("Cave").m_iconElement.sprite;
                FavoritePins.Size.Value = 1.5f;
                FavoritePins.Colour.Value = new Color(0f, 1f, 0f, 1f);
                EngineLoop.Frames(2);
                Assert.NotSame(before, world.Pin("Cave").m_iconElement.sprite);
                // Size scales the pin's width: 32 × 1.5 = 48, while the unhighlighted Dock stays
                // at 32.
                Assert.Equal(48f, world.Pin("Cave").m_uiElement.rect.width);
                Assert.Equal(32f, world.Pin("Dock").m_uiElement.rect.width);
                // The status reports how many pins are highlighted, the colour as hex and the
                // size.
                Assert.Contains("highlight pins on (3 in 00FF00 at size 1.5 now", Started.Run("tuneups").Single(l => l.StartsWith("Portal favorites")));
                FavoritePins.Setting.Value = false;
                EngineLoop.Frames(2);
                // With highlighting off, favourites go back to the original sprite.
                Assert.Equal("TargetPortal portal", world.Pin("Alpha").m_iconElement.sprite.name);
            }
            finally
            {
                // Put back to the defaults so other tests see the usual colour and size.
                FavoritePins.Size.Value = 1f;
                FavoritePins.Colour.Value = FavoritePins.DefaultColour;
                FavoritePins.Setting.Value = true;
            }
        }

        [Fact]
        public void TheStatusLineSaysEachPartAndARightClickOnAPortalIsLogged()
        {
            using World world = Three();
            // With this zoom and pointer, the click is expected on Dock itself; the log says 0 m
            // from the click.
            world.Map.m_largeZoom = 0.1f;
            ZInput.pointerPosition = new Vector2(6000f, 0f);
            // Reached by reflection, with no arguments, acting as a right click on the map.
            AccessTools.Method(typeof(Minimap), "RemovePinUnderPointer").Invoke(world.Map, null);
            // A right click on a portal that isn't a favourite adds it at the end of the stored
            // string.
            Assert.EndsWith("|" + world.Keys["Dock"], world.Stored);
            Assert.Contains("right-click on the map near 'Dock' (0 m from the click, TargetPortal reaches 26 m): TargetPortal's favorites"
                + " changed (added 'Dock'; 4 favorites stored now).", Started.Log());
            string status = Started.Run("tuneups").Single(l => l.StartsWith("Portal favorites (TargetPortal): "));
            // The optional groups allow session counts left by earlier tests. The fixed numbers
            // come from this world: 4 favourites under the Meadows, BlackForest and Ocean
            // headings.
            Assert.Matches("^Portal favorites \\(TargetPortal\\): reorder on( \\(moved \\d+ times this session\\))?; click the name on"
                + "( \\(\\d+ name clicks this session\\))?; highlight pins on \\(4 in FFC830 at size 1 now; \\d+ markers painted this session\\);"
                + " group by biome on \\(Favorites view: 4 favorites under 3 biome headings; 1 column of \\d+\\); friends on", status);
        }

        // TargetPortal's stored order: only the shown positions are rearranged, in the places they held.
        [Theory]
        [InlineData("a|x|b", "b,a", "b|x|a")]
        [InlineData("a||b|c", "c,z,b", "a||c|b")]
        [InlineData("a|b", "", "a|b")]
        public void ReorderRearrangesOnlyTheShownPositionsInPlace(string stored, string shown, string expected)
        {
            // In "a|x|b" the shown a and b hold places 0 and 2, so b then a go there and x stays.
            // In "a||b|c", z isn't stored and is skipped, the empty entry keeps its place, and c,
            // b take the places of b, c. Nothing shown leaves the string unchanged.
            Assert.Equal(expected, PortalFavorites.Reorder(stored, shown.Split(',', StringSplitOptions.RemoveEmptyEntries)));
        }

        /// <summary>
        /// Has the fields the check looks for but no FillFavorites method, so the check gets past
        /// the fields and stops at the method.
        /// </summary>
        private static class NoFill
        {
            public static GameObject favoriteList;
            public static Dictionary<Minimap.PinData, ZDO> activePins;
            public static bool Teleporting;
        }

        [Fact]
        public void TheShapeCheckNamesWhatIsntAsExpected()
        {
            // object has none of the members, so the check names the first one it looks for.
            Assert.Equal("favoriteList", PortalFavorites.Check(typeof(object)));
            Assert.Equal("FillFavorites", PortalFavorites.Check(typeof(NoFill)));
        }

        // The retired keys in a .cfg: Bigger favorite pins = false turns highlighting off unless the new key is set, Show
        // all portals in the list = true picks the Biomes view; the old lines go.
        [Theory]
        [InlineData("", false)]
        [InlineData("Highlight favorite pins = true\n", true)]
        public void OldKeysAreCarriedOverAndDropped(string already, bool highlight)
        {
            // Bind assigns these static entries, so the current ones are saved here and put back
            // in finally for the other tests.
            var pins = (FavoritePins.Setting, FavoritePins.Colour, FavoritePins.Size);
            var groups = (BiomeGroups.Setting, BiomeGroups.ViewSetting, BiomeGroups.HeightSetting, BiomeGroups.ColumnsSetting, BiomeGroups.TextSetting);
            // The process ID keeps this file apart from runs in other test processes.
            string path = Path.Combine(Path.GetTempPath(), "tuneups-carry-" + Environment.ProcessId + ".cfg");
            // The section holds both retired keys; already may add the new highlight key after
            // them.
            File.WriteAllText(path, "[12 - TargetPortal favorites]\nBigger favorite pins = false\nShow all portals in the list = true\n" + already);
            try
            {
                var config = new ConfigFile(path, false);
                // With only the retired key set to false, highlighting ends up off; an explicit
                // new key of true wins.
                Assert.Equal(highlight, FavoritePins.Bind(config).Value);
                BiomeGroups.Bind(config);
                // The retired list key set to true selects the Biomes view.
                Assert.Equal(BiomeGroups.ListView.Biomes, BiomeGroups.ViewSetting.Value);
                // After binding, both retired lines are gone from the file on disk.
                Assert.DoesNotContain("Bigger favorite pins =", File.ReadAllText(path));
                Assert.DoesNotContain("Show all portals in the list =", File.ReadAllText(path));
            }
            finally
            {
                (FavoritePins.Setting, FavoritePins.Colour, FavoritePins.Size) = pins;
                (BiomeGroups.Setting, BiomeGroups.ViewSetting, BiomeGroups.HeightSetting, BiomeGroups.ColumnsSetting, BiomeGroups.TextSetting) = groups;
                File.Delete(path);
            }
        }
    }
}
