/*
 * Drives the list extensions through PortalTests' World. Opening the big map builds the list, and
 * the tests read the labels of the active children in screen order to check headings, the view
 * switch, scrolling and friend tags. The last two tests call the placement and layout helpers
 * directly, with small numbers whose results can be traced by hand. Settings changed inside a test
 * are shared static entries, so each is put back in a finally block.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Tuneups.PortalFavorites;
using static Tuneups.Tests.PortalTests;
using TP = TargetPortal.Map;

namespace Tuneups.Tests
{
    // TargetPortal's list grouped by biome (two views, scrolling) and friends shown after their nearest portal's name.
    public class PortalListTests
    {
        // Three favourites in two biomes, in the stored order Cave, Alpha, Beta, and a portal in the Swamp that isn't one.
        private static World Portals()
        {
            // With the map only 200 high, one column can't hold every row, which the scrolling
            // part of the first test depends on.
            var world = new World(200f);
            world.Portal("Alpha", 0f, 0f, Heightmap.Biome.Meadows);
            world.Portal("Beta", 10f, 0f, Heightmap.Biome.Meadows);
            world.Portal("Cave", 200f, 0f, Heightmap.Biome.BlackForest);
            world.Portal("Bog", 400f, 0f, Heightmap.Biome.Swamp);
            // The stored order puts Cave first, so Meadows showing before BlackForest comes from
            // the grouping, not from the stored order.
            world.Favorites("Cave", "Alpha", "Beta");
            return world;
        }

        /// <summary>
        /// Assumes the child has a child named Label carrying TMP text; Find gives null and this
        /// throws for one without.
        /// </summary>
        private static string Text(Transform t) => t.Find("Label").GetComponent<TMP_Text>().text;

        /// <summary>
        /// Hidden rows stay in the hierarchy, so only active children count, in sibling order.
        /// </summary>
        private static List<string> Shown(World world) => world.Children.Where(t => t.gameObject.activeSelf).Select(Text).ToList();

        [Fact]
        public void TheListIsGroupedByBiomeSwitchesViewScrollsAndComesBackWhenOff()
        {
            using World world = Portals();
            world.Open();
            try
            {
                // Favorites view: the view header, then each biome heading followed by its
                // favourites. Bog isn't a favourite, so neither it nor Swamp shows.
                Assert.Equal(new[] { HeaderText(BiomeGroups.ListView.Favorites), "Meadows", "Alpha", "Beta", "BlackForest", "Cave" }, Shown(world));
                Transform header = world.Children.Single(t => t.name == "Tuneups view");
                // The click goes straight through the event system; two frames then let the list
                // rebuild.
                ExecuteEvents.Execute(header.gameObject, Pointer(PointerEventData.InputButton.Left), ExecuteEvents.pointerClickHandler);
                EngineLoop.Frames(2);
                Assert.Equal(BiomeGroups.ListView.Biomes, BiomeGroups.ViewSetting.Value);
                // The Biomes view adds portals that aren't favourites, here Bog under its Swamp
                // heading.
                Assert.Equal(new[] { HeaderText(BiomeGroups.ListView.Biomes), "Meadows", "Alpha", "Beta", "BlackForest", "Cave", "Swamp", "Bog" },
                    Shown(world));
                // A row for a portal that isn't a favourite carries a different object name from
                // the favourite rows.
                Assert.Equal("Tuneups portal", world.Children.Single(t => t.gameObject.activeSelf && Text(t) == "Bog").name);

                // One column of the 200-high list can't hold all eight rows, so the last slot
                // becomes a count of the rows left below.
                BiomeGroups.ColumnsSetting.Value = 1;
                Assert.Contains("2 more below (scroll)", Shown(world));
                RectTransform list = (RectTransform)TP.favoriteList.transform;
                // The pointer is placed just inside the list, at local (10, −10), so the wheel
                // counts as over the list.
                ZInput.pointerPosition = list.TransformPoint(new Vector3(10f, -10f, 0f));
                ZInput.m_scrollWheel = -1f;
                // After the list has taken the wheel movement, the game's own reading is expected
                // to be zero.
                Assert.Equal(0f, ZInput.GetMouseScrollWheel());
                // After one notch down, two rows are counted above the window and the first
                // heading has scrolled out.
                Assert.Contains("2 more above (scroll)", Shown(world));
                Assert.DoesNotContain("Meadows", Shown(world));

                // With grouping off, the plain list comes back in stored order, and the list's
                // size, pivot and layout group are expected back as well.
                BiomeGroups.Setting.Value = false;
                EngineLoop.Frames(2);
                Assert.Equal(new[] { "Cave", "Alpha", "Beta" }, Shown(world));
                Assert.Equal(new Vector2(250f, 400f), list.sizeDelta);
                Assert.Equal(new Vector2(0f, 0.5f), list.pivot);
                Assert.True(list.GetComponent<VerticalLayoutGroup>().enabled);
            }
            finally
            {
                // Every setting is reset here, whatever fails above, because the other tests read
                // the same static entries.
                ZInput.m_scrollWheel = 0f;
                BiomeGroups.ColumnsSetting.Value = 2;
                BiomeGroups.ViewSetting.Value = BiomeGroups.ListView.Favorites;
                BiomeGroups.Setting.Value = true;
            }
        }

        [Fact]
        public void FriendsAreMarkedAfterTheirNearestPortalOrNamedUnderTheList()
        {
            using World world = Portals();
            // Gives the map a sprite for the Player pin type before the list opens.
            world.Map.m_icons.Add(new Minimap.SpriteData { m_name = Minimap.PinType.Player, m_icon = Sprite.Create(new Texture2D(8, 8, TextureFormat.RGBA32, false), new Rect(0f, 0f, 8f, 8f), Vector2.zero, 100f) });
            ZNet net = new GameObject("_ZNet").AddComponent<ZNet>();
            try
            {
                // The local character gets ID (1, 1), which none of the added players uses.
                net.SetCharacterID(new ZDOID(1L, 1U));
                // Four other players: one 5 m from Alpha ((3, 4) from (0, 0)), one 350 m north of
                // Cave, one 10 m from Bog (not a favourite), and one not sharing its position.
                net.m_players.Add(new ZNet.PlayerInfo { m_name = "Floke", m_characterID = new ZDOID(2L, 1U), m_publicPosition = true, m_position = new Vector3(3f, 0f, 4f) });
                net.m_players.Add(new ZNet.PlayerInfo { m_name = "Ada", m_characterID = new ZDOID(3L, 1U), m_publicPosition = true, m_position = new Vector3(200f, 0f, 350f) });
                net.m_players.Add(new ZNet.PlayerInfo { m_name = "Bo", m_characterID = new ZDOID(4L, 1U), m_publicPosition = true, m_position = new Vector3(410f, 0f, 0f) });
                net.m_players.Add(new ZNet.PlayerInfo { m_name = "Hidden", m_characterID = new ZDOID(5L, 1U), m_position = Vector3.zero });
                world.Open();
                FriendTag floke = world.Row("Alpha").Label.GetComponentInChildren<FriendTag>(false);
                FriendTag ada = world.Row("Cave").Label.GetComponentInChildren<FriendTag>(false);
                Assert.Equal("Floke", floke.Text.text);
                // The friend next to Alpha gets a fully opaque tag. The one 350 m from Cave gets a
                // half-faded tag.
                Assert.Equal(1f, floke.Text.color.a);
                Assert.Equal("Ada", ada.Text.text);
                Assert.Equal(0.5f, ada.Text.color.a);
                // The friend at (3, 4) is 5 from Alpha and about 8.1 from Beta, so Beta's row gets
                // no tag.
                Assert.Null(world.Row("Beta").Label.GetComponentInChildren<FriendTag>(false));
                Transform line = world.Children.Single(t => t.name == "Tuneups friends line");
                // A friend whose nearest portal has no favourite row goes on one line under the
                // list instead.
                Assert.Equal("Bo: near 'Bog' (not a favorite)", line.GetComponentInChildren<FriendTag>(false).Text.text);
                // The status counts the last placement: two on rows, one on the line, and one
                // hidden.
                Assert.Contains("friends on (at the last look: 2 on their portal's row, 1 on the line under the list, 1 not sharing their position)",
                    Started.Run("tuneups").Single(l => l.StartsWith("Portal favorites")));
                FriendMarkers.Setting.Value = false;
                // The true argument includes inactive tags, so none may be left even hidden.
                Assert.Empty(TP.favoriteList.GetComponentsInChildren<FriendTag>(true));
            }
            finally
            {
                FriendMarkers.Setting.Value = true;
                // The ZNet made here is destroyed so it doesn't outlive the test.
                Object.Destroy(net.gameObject);
            }
        }

        // The nearest portal on the ground plane, ties to the smaller key; where each friend goes; distances as text.
        [Fact]
        public void FriendsGoToTheNearestPortalsRowOrTheLine()
        {
            var portals = new List<PortalSpot>
            {
                new PortalSpot { Key = "b", Name = "Barn", Pos = new Vector3(0f, 0f, 0f) },
                new PortalSpot { Key = "a", Name = "Ash", Pos = new Vector3(10f, 0f, 0f) },
            };
            // Heights are ignored: (5, 900, 0) is 5 from both portals on the ground. The tie goes
            // to key "a", which is at index 1.
            Assert.Equal(1, Nearest(new Vector3(5f, 900f, 0f), portals, out float distance));
            Assert.Equal(5f, distance);
            // Zed is 1 from Barn, whose row is shown, so he gets a near tag there. Amy is 500 from
            // Ash, beyond the 300 passed in, and Ash's row is below the window, so she goes on the
            // line with a hint to scroll down. The unnamed friend isn't on the line.
            FriendPlan plan = Plan(new[]
            {
                new FriendSpot { Name = "Zed", Pos = new Vector3(-1f, 0f, 0f) },
                new FriendSpot { Name = "Amy", Pos = new Vector3(10f, 0f, 500f) },
                new FriendSpot { Name = "", Pos = Vector3.zero },
            }, portals, new Dictionary<string, RowState> { ["b"] = RowState.Shown, ["a"] = RowState.Below }, 300f);
            Assert.Equal("Zed", plan.Tags["b"].Short);
            Assert.False(plan.Tags["b"].Far);
            Assert.Equal("Amy: far, nearest 'Ash' (scroll down)", plan.LineShort);
            // 999 stays in metres, while 999.5 rounds to a thousand and reads as 1.0 km.
            Assert.Equal(new[] { "999 m", "1.0 km" }, new[] { 999f, 999.5f }.Select(Dist));
        }

        // Which rows show when not all fit, how many columns of how many rows, and where a slot is.
        [Fact]
        public void TheLayoutFillsColumnsAndWindowsTheRowsThatDontFit()
        {
            int offset = 0;
            // Ten rows in five slots at the top: four rows show, and the fifth slot says six more
            // are below.
            Window(10, 5, ref offset, out int first, out int count, out int above, out int below);
            Assert.Equal((0, 4, 0, 6), (first, count, above, below));
            offset = 6;
            // With offset 6 the window starts at row 6: four rows show, six are counted above and
            // none below.
            Window(10, 5, ref offset, out first, out count, out above, out below);
            Assert.Equal((6, 4, 6, 0), (first, count, above, below));
            offset = 9;
            // Three rows fit in five slots, so the out-of-range offset 9 is reset to 0 and nothing
            // is counted above or below.
            Window(3, 5, ref offset, out first, out count, out above, out below);
            Assert.Equal((0, 0, 3, 0, 0), (offset, first, count, above, below));
            // 400 of height in 24-high rows gives 16 rows per column, and 40 rows fill the two
            // columns allowed.
            Grid(400f, 24f, 2, 40, out int perColumn, out int cols);
            Assert.Equal((16, 2), (perColumn, cols));
            // A 50-high area holding 3 rows comes out as one column of 5 slots.
            Grid(50f, 24f, 4, 3, out perColumn, out cols);
            Assert.Equal((5, 1), (perColumn, cols));
            // Slot 17, with 16 per column, is column 1, row 1: x = 1 × 200 and y = −1 × 24.
            Assert.Equal(new Vector2(200f, -24f), SlotPosition(17, 16, 200f, 24f));
            // The inverse, with a fraction: x 210 is in column 1, and 30 down is 1.25 rows, so 1 ×
            // 16 + 1.25 = 17.25.
            Assert.Equal(17.25f, SlotAt(new Vector2(210f, -30f), 16, 2, 200f, 24f));
        }
    }
}
