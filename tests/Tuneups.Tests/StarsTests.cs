/*
 * Checks how creature levels show on enemy health bars, and that a starred creature's ragdoll can
 * be set up while Jotunn has custom creatures. Bar builds a health bar laid out like the game's
 * and Creature makes a levelled Character with a network view. Each test then runs frames through
 * EngineLoop and reads the HUD objects, the plugin's counters, its status lines from Started.Run
 * and its log. Settings changed mid-test are put back in finally blocks because they are shared by
 * every test. The last test calls the layout helpers directly with hand-made rectangles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tuneups.Tests
{
    public class StarsTests
    {
        /// <summary>
        /// The test expects this as the stars' colour when the creature has no element and after
        /// element colouring is turned off.
        /// </summary>
        private static readonly Color Gold = new Color(1f, 0.8f, 0.2f, 1f);

        /// <summary>
        /// Makes a named child RectTransform at an anchored position and size inside parent.
        /// </summary>
        private static RectTransform Part(Transform parent, string name, float x, float y, float w, float h)
        {
            // The GameObject is created with a RectTransform, so its transform can be cast to one.
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            // Passing false keeps the local values set next instead of preserving a world
            // position.
            rt.SetParent(parent, false);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        // The game's health bar: the name, the bar, one star (level_2) and two (level_3) above its left end.
        private static GameObject Bar()
        {
            var bar = new GameObject("hud", typeof(RectTransform));
            ((RectTransform)bar.transform).sizeDelta = new Vector2(120f, 40f);
            Part(bar.transform, "Name", 0f, -12f, 100f, 12f).gameObject.AddComponent<TextMeshProUGUI>();
            Part(bar.transform, "Health", 0f, 0f, 100f, 8f);
            Part(bar.transform, "level_2", -45f, 12f, 10f, 10f).gameObject.AddComponent<Image>().color = Gold;
            // level_3 is an empty, zero-size holder at the same spot as level_2; its two stars sit
            // 12 apart, and the layout test shows that gap becomes the plugin's step.
            RectTransform three = Part(bar.transform, "level_3", -45f, 12f, 0f, 0f);
            Part(three, "star", 0f, 0f, 10f, 10f).gameObject.AddComponent<Image>().color = Gold;
            Part(three, "star", 12f, 0f, 10f, 10f).gameObject.AddComponent<Image>().color = Gold;
            return bar;
        }

        /// <summary>
        /// Each creature gets its own x. The ZNetView is needed because the test writes to the
        /// creature's ZDO.
        /// </summary>
        private static Character Creature(string name, int level, float x)
        {
            var go = new GameObject(name);
            go.transform.position = new Vector3(x, 0f, 3f);
            go.AddComponent<ZNetView>();
            Character c = go.AddComponent<Character>();
            c.m_name = name;
            c.m_level = level;
            return c;
        }

        [Fact]
        public void HealthBarsShowUpToTenStarsTheLevelAndTheElementsColour()
        {
            Started.Plugin();
            GameObject template = Bar();
            // The HUD clones m_baseHud for each creature's bar.
            var hud = new GameObject("EnemyHud").AddComponent<EnemyHud>();
            hud.m_baseHud = template;
            // The levels cover every case: level 1 gets no stars, level 3 keeps the game's own
            // two, level 6 gets 6 − 1 = 5 stars in one row, and level 11 gets ten stars in two
            // rows of five.
            Character[] c = { Creature("Neck", 1, -4f), Creature("Greyling", 3, -2f), Creature("Boar", 6, 2f), Creature("Troll", 11, 4f) };
            // Only the Boar's ZDO carries element value 1, which the test expects to turn its
            // stars to (1, 0.45, 0.15).
            c[2].GetComponent<ZNetView>().GetZDO().Set(CreatureStars.ElementHash, 1);
            // m_huds is private, so it is read through Harmony's Traverse.
            var huds = Traverse.Create(hud).Field<Dictionary<Character, EnemyHud.HudData>>("m_huds").Value;
            // Only active children with the plugin's star name count, so stars the plugin has
            // hidden are ignored.
            List<Transform> Stars(Character k) => huds[k].m_gui.transform.Cast<Transform>().Where(t => t.name == "sylero_tuneups_star" && t.gameObject.activeSelf).ToList();
            Color StarColor(Character k) => Stars(k)[0].GetComponent<Image>().color;
            try
            {
                // Three frames let the HUD make its bars and the plugin add stars to them.
                EngineLoop.Frames(3);
                Assert.Empty(Stars(c[0]));
                Assert.Empty(Stars(c[1]));
                Assert.True(huds[c[1]].m_level3.gameObject.activeSelf);
                Assert.Equal(5, Stars(c[2]).Count);
                // All five stars share one y, so they form a single row.
                Assert.Single(Stars(c[2]).Select(t => t.localPosition.y).Distinct());
                Assert.Equal(new[] { 5, 5 }, Stars(c[3]).GroupBy(t => t.localPosition.y).Select(g => g.Count()));
                // The number setting puts the level in front of the name.
                Assert.Equal("Lv.6 Boar", huds[c[2]].m_name.text);
                Assert.Equal(new Color(1f, 0.45f, 0.15f, 1f), StarColor(c[2]));
                Assert.Equal(Gold, StarColor(c[3]));
                Assert.Contains(Started.Run("tuneups"), l => l.StartsWith("Up to 10 stars on health bars: on (") && l.EndsWith(" health bars got more stars this session)"));

                // Turning off element colouring should turn the Boar's stars back to gold within
                // two frames.
                CreatureStars.ElementSetting.Value = false;
                EngineLoop.Frames(2);
                Assert.Equal(Gold, StarColor(c[2]));
                CreatureStars.ElementSetting.Value = true;

                // BetterUI showing only the level number (its enemy level style 1), read within a second.
                BetterUI.Main.enemyLevelStyle.Value = 1;
                EngineLoop.Frames(60);
                // With BetterUI set to style 1, the plugin draws no stars but still shows the
                // number.
                Assert.Empty(Stars(c[3]));
                Assert.Equal("Lv.11 Troll", huds[c[3]].m_name.text);
                BetterUI.Main.enemyLevelStyle.Value = 0;
                EngineLoop.Frames(60);

                // Both stars and numbers off makes the whole feature report off.
                CreatureStars.StarsSetting.Value = false;
                CreatureStars.NumberSetting.Value = false;
                Assert.Contains("Up to 10 stars on health bars: off: turned off in the settings", Started.Run("tuneups"));
            }
            finally
            {
                // These resets run even when an assertion fails, so the shared settings don't
                // carry into other tests.
                BetterUI.Main.enemyLevelStyle.Value = 0;
                CreatureStars.ElementSetting.Value = true;
                CreatureStars.StarsSetting.Value = true;
                CreatureStars.NumberSetting.Value = true;
                foreach (Character k in c) UnityEngine.Object.Destroy(k.gameObject);
                UnityEngine.Object.Destroy(hud.gameObject);
                UnityEngine.Object.Destroy(template);
            }
        }

        [Fact]
        public void AStarredCreaturesRagdollNoLongerStopsItsDeathInJotunn()
        {
            Started.Plugin();
            // Level 3 means two stars, the case in which the ragdoll's level looks are set up.
            Character troll = Creature("Troll", 3, 0f);
            var looks = new GameObject("Visual").AddComponent<LevelEffects>();
            looks.transform.SetParent(troll.transform, false);
            foreach (string level in new[] { "level_2", "level_3" }) new GameObject(level).transform.SetParent(looks.transform, false);
            // The ragdoll has LevelEffects but no Character above it.
            var ragdoll = new GameObject("Troll_ragdoll").AddComponent<LevelEffects>();
            // Registering Troll as a Jotunn custom creature makes Jotunn handle its level looks.
            CreatureManager.Instance.Creatures.Add("Troll");
            // The counter is shared across tests, so only the change from this starting value is
            // checked.
            int skipped = JotunnRagdoll.Skipped;
            try
            {
                // Alive, Jotunn gives it its stars' looks; its ragdoll, where the game sets up the same looks, has no character.
                foreach (Transform t in looks.transform) t.gameObject.SetActive(false);
                EngineLoop.Frame();
                Assert.All(looks.transform.Cast<Transform>(), t => Assert.True(t.gameObject.activeSelf));
                // The ragdoll's setup is expected to be skipped and counted once.
                ragdoll.SetupLevelVisualization(3);
                Assert.Equal(skipped + 1, JotunnRagdoll.Skipped);
                Assert.Contains("Starred creatures can die (Jotunn): on (" + JotunnRagdoll.Skipped + " dying 2+ star creatures let die this session)", Started.Run("tuneups"));
                // The log names the object, its position, the level and the star count (level − 1
                // = 2), and how many custom creatures Jotunn has.
                Assert.Contains("skipped Jotunn's star equipment on Troll_ragdoll at (0.0, 0.0, 0.0), level 3 (2 stars), Jotunn has 1 custom creature", Started.Log());

                JotunnRagdoll.Setting.Value = false;
                // With the setting off, the call is left to run unchanged, and the test expects it
                // to throw NullReferenceException.
                Assert.Throws<NullReferenceException>(() => ragdoll.SetupLevelVisualization(3));
                Assert.Contains("Starred creatures can die (Jotunn): off: turned off in the settings", Started.Run("tuneups"));
            }
            finally
            {
                JotunnRagdoll.Setting.Value = true;
                // Troll is removed again so other tests see Jotunn without it.
                CreatureManager.Instance.Creatures.Remove("Troll");
                UnityEngine.Object.Destroy(troll.gameObject);
                UnityEngine.Object.Destroy(ragdoll.gameObject);
            }
        }

        [Fact]
        public void LayoutRowsStepSqueezeAndBetterUiMode()
        {
            // The first star is 10 wide with its centre at (−45, 12). The second star in two
            // starts 12 further right, which gives a step of 12.
            var star = new[] { new Rect(-50f, 7f, 10f, 10f) };
            var two = new[] { new Rect(-50f, 7f, 10f, 10f), new Rect(-38f, 7f, 10f, 10f) };
            var spots = new List<Vector2>();

            // The game's second star gives the step; the second row goes away from the bar (up, as the star is above it).
            CreatureStars.Layout l = CreatureStars.Plan(star, null, two, null, new Rect(-50f, -4f, 100f, 8f), true);
            // Stars go at −45 + i·12. spots[4] is 3, and spots[5] starts a second row 11 higher,
            // at y 12 + 11 = 23.
            CreatureStars.Place(10, l, spots);
            Assert.Equal(new Vector2(12f, 0f), l.Step);
            Assert.Equal(new Vector2(3f, 12f), spots[4]);
            Assert.Equal(new Vector2(-45f, 23f), spots[5]);

            // No second star: 1.1 star widths towards the bar's middle; below the bar the rows go down.
            l = CreatureStars.Plan(new[] { new Rect(35f, -17f, 10f, 10f) }, null, new Rect[0], null, new Rect(-50f, -4f, 100f, 8f), true);
            // This star is below the bar (y −17 against −4..4) and right of its middle, so both
            // the step and the row step are −11.
            Assert.Equal((new Vector2(-11f, 0f), -11f), (l.Step, l.RowStep));

            // A short bar squeezes the row to end at its edge, but never below 3/4 of a star.
            l = CreatureStars.Plan(star, null, two, null, new Rect(-50f, -4f, 50f, 8f), true);
            CreatureStars.Place(5, l, spots);
            // Each assertion reads spots[4] after a new Place, so Place is expected to refill the
            // list rather than add to it.
            Assert.Equal(-5f, spots[4].x, 3);
            // The bar now ends at −30. Meeting that edge would need a step of 2.5, but the step
            // stays at 3/4 of a star, 7.5, so the last centre is −45 + 4·7.5 = −15.
            l = CreatureStars.Plan(star, null, two, null, new Rect(-50f, -4f, 20f, 8f), true);
            CreatureStars.Place(5, l, spots);
            Assert.Equal(-15f, spots[4].x, 3);

            // The mode is 0 unless both flags are true; with both true, style 2 gives 2.
            Assert.Equal(new[] { 0, 0, 2 }, new[] { CreatureStars.BetterUiMode(false, true, 1), CreatureStars.BetterUiMode(true, false, 1),
                CreatureStars.BetterUiMode(true, true, 2) });
        }
    }
}
