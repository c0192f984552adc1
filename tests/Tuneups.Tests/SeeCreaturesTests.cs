/*
 * Tests the seecreatures console command end to end in a world loaded around the local player, and
 * its parser and name helpers on their own. Around builds on the trough tests' world and adds
 * translations, networking, saved copies of prefabs and a camera. It also finds the marker orbs
 * and their labels by object name. The main test runs commands through Started.Run and checks the
 * reply lines, labels and orbs between frames, then turns the setting off. The finally turns the
 * setting back on and clears the markers for later tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tuneups.Tests
{
    // Issue 3: the console command seecreatures and the name helpers seeitems shares.
    public class SeeCreaturesTests
    {
        // The world loaded around the local player as the game has it: a trough test's world (its saved objects, this game
        // hosting; the prefabs in ZNetScene and ObjectDB), copies of the prefabs in it, and a camera behind the player
        // looking north.
        internal sealed class Around : TroughTests.World
        {
            internal readonly Vector3 Me;

            internal Around(params string[] words)
            {
                // Spawn offsets and the reported distances are all taken from where the player
                // stands now.
                Me = Player.m_localPlayer.transform.position;
                // Arguments come in pairs, a translation key and then its text, so $enemy_boar
                // reads as Boar.
                for (int i = 0; i < words.Length; i += 2) Localization.instance.m_translations[words[i]] = words[i + 1];
                Make("_ZNet").AddComponent<ZNet>();
                Load();
                // The camera is placed 60 south of the player and 5 above.
                Make("Main Camera").AddComponent<Camera>().transform.position = Me + new Vector3(0f, 5f, -60f);
            }

            internal new GameObject Prefab(string name)
            {
                GameObject go = base.Prefab(name);
                // Each prefab gets a ZNetView and joins the scene's prefab list, so its spawned
                // copies get saved objects.
                go.AddComponent<ZNetView>();
                Scene.m_prefabs.Add(go);
                return go;
            }

            /// <summary>
            /// x and z are offsets from the player, with z pointing north.
            /// </summary>
            internal T Spawn<T>(GameObject prefab, float x, float z) where T : Component =>
                Object.Instantiate(prefab, Me + new Vector3(x, 0f, z), Quaternion.identity).GetComponent<T>();

            // The marker labels on screen now, of the orbs called marker.
            internal static List<string> Labels(string marker) => Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
                .Where(t => t.gameObject.name == marker + "_label").Select(t => t.text).OrderBy(t => t).ToList();

            /// <summary>
            /// Destroyed markers drop out of this list once their objects are gone.
            /// </summary>
            internal static List<Transform> Orbs(string marker) => Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None)
                .Where(r => r.gameObject.name == marker).Select(r => r.transform).ToList();
        }

        private const string Marker = "sylero_tuneups_seecreatures_marker";
        /// <summary>
        /// The tail every error reply ends with.
        /// </summary>
        private const string Usage = ". Usage: " + SeeCreatures.Usage;

        [Fact]
        public void SeecreaturesMarksTheCreaturesFollowsThemAndTakesTheMarkersAway()
        {
            using var world = new Around("enemy_boar", "Boar", "enemy_wolf", "Wolf");
            GameObject boar = world.Prefab("Boar"), wolf = world.Prefab("Wolf");
            boar.AddComponent<Character>().m_name = "$enemy_boar";
            wolf.AddComponent<Character>().m_name = "$enemy_wolf";
            // One boar is 10 m north and one 30 m east. The wolf at (−20, −20) is about 28.3 m
            // away, to the southwest.
            Character near = world.Spawn<Character>(boar, 0f, 10f), far = world.Spawn<Character>(boar, 30f, 0f);
            Character fang = world.Spawn<Character>(wolf, -20f, -20f);
            fang.m_tamed = true;
            // The tamed name stored on its saved object is what its label and the reply show.
            fang.GetComponent<ZNetView>().GetZDO().Set("TamedName", "Fang");
            // Led on a PackBeasts leash.
            fang.GetComponent<ZNetView>().GetZDO().Set("anwo_pb_leash", 1);
            try
            {
                // Only boars are searched for, and the nearest is the one 10 m north.
                Assert.Equal(new[] { "seecreatures: boar within 100 m: found 2 (2 wild, 0 tamed): Boar 2. Nearest: Boar, 10 m north." }, Started.Run("seecreatures boar"));
                Assert.Equal(new[] { "Boar  10 m", "Boar  30 m" }, Around.Labels(Marker));
                Assert.Contains("seecreatures console command: added (marking boar within 100 m: 2 marked now)", Started.Run("tuneups"));

                // The marker rides over a creature that moves, and goes when it dies.
                far.transform.position += new Vector3(0f, 0f, 7f);
                EngineLoop.Frame();
                // After moving 7 north, the orb's x and z match the boar's and it sits above it.
                Assert.Contains(Around.Orbs(Marker), o => o.position.x == far.transform.position.x && o.position.z == far.transform.position.z && o.position.y > far.transform.position.y);
                near.SetHealth(0f);
                EngineLoop.Frame();
                // Only the far boar's orb is left; the wolf isn't marked by this search.
                Assert.Single(Around.Orbs(Marker));

                // The new search replaces the old one. The far boar now stands at (30, 7): √(900 +
                // 49) ≈ 30.8, shown as 31 m.
                Assert.Equal(new[] { "seecreatures: boar, wolf within 50 m: found 2 (1 wild, 1 tamed; 1 led, 0 tied (PackBeasts)): Wolf 1, Boar 1. Nearest: Wolf 'Fang', 28 m southwest. (Replaces boar.)" },
                    Started.Run("seecreatures boar wolf 50"));
                Assert.Equal(new[] { "Boar  31 m", "Fang  28 m" }, Around.Labels(Marker));
                Assert.StartsWith("seecreatures: every creature within 50 m: found 2 ", Started.Run("seecreatures all 50")[0]);
                Assert.Equal(new[] { "seecreatures: markers cleared (were on every creature)." }, Started.Run("seecreatures off"));
                Assert.Empty(Around.Orbs(Marker));

                // A number alone gives no name, so the reply is the error with the usage.
                Assert.Equal(new[] { "seecreatures: no name to look for (a name or all goes before the radius)" + Usage }, Started.Run("seecreatures 50"));
                // One word that matches no known creature and no tamed name fails the whole
                // command, even with boar beside it.
                Assert.Equal(new[] { "seecreatures: no creature this game knows, nor a tamed one around you, is called anything like 'x'" + Usage }, Started.Run("seecreatures boar x"));

                // A tamed animal's own name finds it; the setting turned off takes the markers and the command away.
                Started.Run("seecreatures fang");
                Assert.Equal(new[] { "Fang  28 m" }, Around.Labels(Marker));
                // No frame runs here: the markers and the command go as soon as the value is set.
                DevCommands.SeeSetting.Value = false;
                Assert.Empty(Around.Orbs(Marker));
                Assert.Equal(new[] { "Unknown command: seecreatures" }, Started.Run("seecreatures boar"));
                Assert.Contains("seecreatures console command: not added: turned off in the settings", Started.Run("tuneups"));
            }
            finally
            {
                // Turned back on and cleared here so neither the setting nor any markers carry
                // into other tests.
                DevCommands.SeeSetting.Value = true;
                Started.Run("seecreatures off");
            }
        }

        // Words grouped into names by isKnown (here "seeker soldier" is known), the radius kept within 5..max, off and
        // the errors.
        [Theory]
        [InlineData("seecreatures", true, "", "", 100f)]
        [InlineData("seecreatures OFF", true, "", "", 100f)]
        [InlineData("seecreatures Seeker soldier boar 2", true, "seekersoldier|boar", "Seeker soldier|boar", 5f)]
        [InlineData("seecreatures seeker wolf 9000", true, "seeker|wolf", "seeker|wolf", 500f)]
        [InlineData("seecreatures boar ALL 50", true, "all", "all", 50f)]
        [InlineData("seecreatures !? 50", false, "", "", 50f)]
        public void ParseGroupsNamesClampsTheRadiusAndSaysWhatIsWrong(string line, bool ok, string names, string shown, float radius)
        {
            // isKnown accepts any piece of "seekersoldier". So "Seeker soldier" joins into one
            // name and its shown form keeps its case, while "seekerwolf" isn't known and splits.
            // The radius is clamped to 5..500: 2 becomes 5 and 9000 becomes 500. "all" replaces
            // every other name, "!?" leaves no name, and the default of 100 stands when no radius
            // is given.
            bool parsed = SeeCreatures.Parse(line.Split(' '), 100f, w => "seekersoldier".Contains(w), 500f,
                out List<string> n, out List<string> s, out float r, out bool clear, out string error);

            Assert.Equal(ok, parsed);
            Assert.Equal(names, string.Join("|", n));
            Assert.Equal(shown, string.Join("|", s));
            Assert.Equal(radius, r);
            // Clear is set exactly when parsing succeeds with no name, as with no words or "OFF".
            Assert.Equal(ok && names.Length == 0, clear);
            Assert.Equal(ok ? null : "no name to look for (a name or all goes before the radius)", error);
        }

        [Fact]
        public void NormNameMatchesAndCompass()
        {
            // Markup tags are dropped, letters are lowered, and the space and "!" are removed.
            Assert.Equal("rex2", SeeCreatures.Norm("<color=red>Rex</color> 2!"));
            Assert.Equal("", SeeCreatures.Norm(null));

            // The empty term is skipped and "oar" matches inside "boar". A list holding only an
            // empty term matches nothing.
            Assert.True(SeeCreatures.NameMatches(new List<string> { "", "oar" }, "boar", "", ""));
            Assert.False(SeeCreatures.NameMatches(new List<string> { "" }, "boar", "boar", ""));
            Assert.False(SeeCreatures.NameMatches(new List<string> { "lox" }, "boar", "boar", ""));

            // Straight behind (both signs of 180 degrees) and the last point before north again.
            Assert.Equal("south", SeeCreatures.Compass(Vector3.zero, new Vector3(0f, 0f, -5f)));
            Assert.Equal("northwest", SeeCreatures.Compass(Vector3.zero, new Vector3(-5f, 0f, 5.5f)));
        }
    }
}
