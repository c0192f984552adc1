/*
 * Checks three building and item changes through the running plugin. The first is extra snap
 * points at the middles of long floor sides. The second is a Floating component copied from
 * serpent meat onto other drops when the world's prefabs wake. The third is a tar pit report
 * written only to the log file. Every test first calls Started.Plugin so the plugin and its local
 * player exist, then reads status lines back from the "tuneups" console command. Settings are
 * static and shared with every other test, so each test sets them back in finally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tuneups.Tests
{
    // Issue 18: side snap points, drops float in water, tar pit check.
    public class BuildingDropsTests
    {
        /// <summary>
        /// Builds a Piece at a world position with one child "_snappoint" per (x, z) pair, each
        /// placed at that offset in the piece's own space with y 0.
        /// </summary>
        private static GameObject Piece(string name, Vector3 at, params (float x, float z)[] points)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<Piece>();
            foreach ((float x, float z) in points)
            {
                Transform point = new GameObject("_snappoint").transform;
                // Passing false keeps the child's local transform, so the localPosition set next
                // is measured from the piece and not from the world origin.
                point.SetParent(go.transform, false);
                point.localPosition = new Vector3(x, 0f, z);
            }
            return go;
        }

        [Fact]
        public void APiecePlacedBesideAFloorSnapsToTheMiddleOfItsSide()
        {
            Started.Plugin();
            Vector3 at = new Vector3(200f, 0f, 200f);
            // A 2 by 2 m floor with corners 1 m out on each axis, so the middle of its +x side
            // lies at (1, 0, 0) from its centre.
            GameObject floor = Piece("wood_floor", at, (-1f, -1f), (1f, -1f), (-1f, 1f), (1f, 1f));
            // The pole's only snap point is about 0.18 m from that side middle (0.1 in x, 0.15 in
            // z) but about 0.86 m from the nearest corner (0.1 in x, 0.85 in z). Only the side
            // middle is within the 0.5 m search below.
            GameObject pole = Piece("wood_pole", at + new Vector3(1.1f, 0f, 0.15f), (0f, 0f));
            try
            {
                var own = new List<Transform>();
                floor.GetComponent<Piece>().GetSnapPoints(own);   // outside a snap search: its corners only
                Assert.Equal(4, own.Count);

                // A match returns true and sets to to the point snapped to; an added side middle
                // carries the name checked next.
                Assert.True(Player.m_localPlayer.FindClosestSnapPoints(pole.transform, 0.5f, out _, out Transform to, new List<Piece>()));
                Assert.Equal("side snap point", to.name);
                Assert.True(Vector3.Distance(at + new Vector3(1f, 0f, 0f), to.position) < 0.001f);
                // A square outline has four 2 m sides, all long enough, so the last search added
                // one middle for each.
                Assert.Contains("Side snap points: on (4 side points in the last search)", Started.Run("tuneups"));

                TuneupsPlugin.SideSnap.Value = false;
                // With side points off only the four corners remain, all farther than 0.5 m from
                // the pole, so nothing is found.
                Assert.False(Player.m_localPlayer.FindClosestSnapPoints(pole.transform, 0.5f, out _, out to, new List<Piece>()));
                Assert.Contains("Side snap points: off: turned off in the settings", Started.Run("tuneups"));
            }
            finally
            {
                TuneupsPlugin.SideSnap.Value = true;
                Object.Destroy(floor);
                Object.Destroy(pole);
            }
        }

        [Theory]
        [InlineData("-1,-1 1,-1 -1,1 1,1 0,-1 -1,0 1,0 0,1", "")]          // its middles are there already
        [InlineData("-0.25,-0.25 0.25,-0.25 -0.25,0.25 0.25,0.25", "")]    // sides shorter than 0.9 m
        [InlineData("0,0", "")]
        [InlineData("0,0 1,0 2,0 3,0 4,0 5,0 6,0 7,0 8,0", "")]             // more than 8 points
        public void SidesAreTheMiddlesOfLongEnoughOutlineSides(string given, string sides)
        {
            // Parses one "x,z" pair with the invariant culture, so the decimal point reads the
            // same under any current culture.
            static Vector3 P(string xz) { float[] v = xz.Split(',').Select(f => float.Parse(f, CultureInfo.InvariantCulture)).ToArray(); return new Vector3(v[0], 0f, v[1]); }
            List<Vector3> got = SideSnapFix.Sides(given.Split(' ').Select(P).ToList());
            // Results are sorted as text so the order Sides returns them in doesn't matter; every
            // row shown expects an empty string, meaning no middle is added.
            Assert.Equal(sides, string.Join(" ", got.Select(v => v.x + "," + v.z).OrderBy(s => s)));
        }

        [Fact]
        public void CreatureDropsGetSerpentMeatsFloatingWhenTheWorldLoads()
        {
            Started.Plugin();
            GameObject holder = GameFixesTests.Holder();
            GameObject serpent = GameFixesTests.Item(holder, "SerpentMeat");
            // Serpent meat is the template: its five Floating values and its impact effect list
            // are what other drops should receive.
            Floating template = serpent.AddComponent<Floating>();
            (template.m_waterLevelOffset, template.m_forceDistance, template.m_force, template.m_balanceForceFraction, template.m_damping) = (0.3f, 0.8f, 0.7f, 0.03f, 0.06f);
            template.m_impactEffects.m_effectPrefabs = new[] { new EffectList.EffectData() };
            GameObject meat = GameFixesTests.Item(holder, "SealMeat"), flint = GameFixesTests.Item(holder, "Flint");
            // Seal lists SealMeat among its CharacterDrop drops, which makes the meat a creature
            // drop; no creature here drops Flint.
            GameObject seal = GameFixesTests.Prefab(holder, "Seal", typeof(CharacterDrop));
            seal.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = meat });
            ZNetScene before = ZNetScene.instance;
            var scene = new GameObject("_ZNetScene");
            // The scene stays inactive until its prefab list is filled, so its Awake, run on
            // activation, sees all four prefabs.
            scene.SetActive(false);
            scene.AddComponent<ZNetScene>().m_prefabs.AddRange(new[] { seal, serpent, meat, flint });
            scene.SetActive(true);
            // Waking the ObjectDB is the world-load moment at which the floating copies are made.
            ObjectDB db = GameFixesTests.Database(new[] { serpent, meat, flint });
            try
            {
                Floating floating = meat.GetComponent<Floating>();
                // The seal's meat now has a Floating of its own carrying the serpent's exact
                // values.
                Assert.Equal((0.3f, 0.8f, 0.7f, 0.03f, 0.06f), (floating.m_waterLevelOffset, floating.m_forceDistance, floating.m_force, floating.m_balanceForceFraction, floating.m_damping));
                Assert.Single(floating.m_impactEffects.m_effectPrefabs);
                // Flint is dropped by no creature, so under the default CreatureDrops choice it
                // stays without one.
                Assert.Null(flint.GetComponent<Floating>());

                FloatingDrops.Setting.Value = FloatingDrops.Choice.AllItems;
                // Changing the setting applies to the loaded prefabs at once, with no new world
                // load.
                Assert.NotNull(flint.GetComponent<Floating>());
                Assert.Contains(Started.Run("tuneups"), l => l.StartsWith("Drops float in water: on (AllItems), "));

                FloatingDrops.Setting.Value = FloatingDrops.Choice.Off;
                Assert.Contains(Started.Run("tuneups"), l => l.StartsWith("Drops float in water: off: turned off in the settings (the "));
            }
            finally
            {
                FloatingDrops.Setting.Value = FloatingDrops.Choice.CreatureDrops;
                Object.Destroy(db.gameObject);
                Object.Destroy(scene);
                Object.Destroy(holder);
                // The new ZNetScene took over ZNetScene.instance when it woke, so the earlier one
                // is put back.
                ZNetScene.instance = before;
            }
        }

        [Theory]
        [InlineData("Off", "SealMeat", "IBNC", "NotChosen")]
        [InlineData("CreatureDrops", "", "IBNC", "NotChosen")]
        [InlineData("CreatureDrops", "SealMeat", "BNC", "NotAnItem")]
        [InlineData("AllItems", "Flint", "BNC", "NotChosen")]
        [InlineData("CreatureDrops", "SealMeat", "IFLBNC", "AlreadyFloats")]
        [InlineData("CreatureDrops", "SealMeat", "ILBNC", "LiveObject")]
        [InlineData("CreatureDrops", "SealMeat", "INC", "NoBody")]
        [InlineData("CreatureDrops", "SealMeat", "IBC", "NoNetView")]
        [InlineData("CreatureDrops", "SealMeat", "IBN", "NoCollider")]
        public void EachItemGetsOneVerdict(string mode, string name, string has, string verdict)
        {
            var c = new FloatingDrops.Candidate
            {
                Name = name, Item = has.Contains('I'), Floats = has.Contains('F'), Live = has.Contains('L'),
                Body = has.Contains('B'), NetView = has.Contains('N'), Collider = has.Contains('C'),
            };
            // SealMeat is the only chosen name. The row with both F and L expects AlreadyFloats,
            // so each candidate gets one verdict, with the floating one winning over the
            // live-object one.
            Assert.Equal(verdict, FloatingDrops.Decide(Enum.Parse<FloatingDrops.Choice>(mode), new[] { "SealMeat" }, c).ToString());
        }

        [Fact]
        public void TarPitUpdatesGoToTheLogFileOnly()
        {
            Started.Plugin();
            // Seen joins the log listeners; no tar pit line may reach it, which shows the lines go
            // to the log file alone.
            var seen = new PluginTests.Seen();
            Logger.Listeners.Add(seen);
            var ground = new GameObject("terrain") { layer = LayerMask.NameToLayer("terrain") };
            ground.transform.position = new Vector3(300f, -2f, 300f);
            // A terrain-layer mesh collider under the pit gives the check's downward rays a floor
            // to hit.
            ground.AddComponent<MeshCollider>().sharedMesh = new Mesh { vertices = new[] { new Vector3(-20f, -1f, -20f), new Vector3(20f, 0f, 20f) } };
            var pit = new GameObject("TarPit");
            // The pit stays inactive until its net view and liquid volume are both added, so they
            // wake together on activation.
            pit.SetActive(false);
            pit.transform.position = new Vector3(300f, 0f, 300f);
            pit.AddComponent<ZNetView>();
            pit.AddComponent<LiquidVolume>();
            // The count before this pit, so the status line can expect exactly one more.
            int pits = TarPitCheck.Seen;
            try
            {
                pit.SetActive(true);
                // One engine frame lets the check run and write both of its lines.
                EngineLoop.Frame();
                string log = Started.Log();
                Assert.Matches(@"Tar pit check: pit \d+ awake at \(300\.0, 0\.0, 300\.0\): saved liquid none \(starting level\), volume 363\.0 m3 in 121 wet cells, deepest 3\.00 m; owner this game\.", log);
                // All 121 rays hit the ground and none missed. That is one ray per point of the
                // same 11 by 11 grid whose middle, 5 × 11 + 5 = 60, is checked below.
                Assert.Matches(@"Tar pit check: pit \d+ update 2/3 rays: 121 rays, 0 misses \(floor exactly -10\.00 m\), 121 hits; floor min -2\.00", log);
                Assert.DoesNotContain(seen.Lines, l => l.StartsWith("Tar pit check"));
                Assert.Equal(60, TarPitCheck.CentreIndex(pit.GetComponent<LiquidVolume>()));   // the middle of an 11 by 11 grid of points
                // pits + 1 shows this pit was counted exactly once.
                Assert.Contains($"Tar pit check (log only): on, to LogOutput.log only ({pits + 1} tar pits seen, {TarPitCheck.WrittenFull} written in full this session)", Started.Run("tuneups"));

                TarPitCheck.Setting.Value = false;
                Assert.Contains("Tar pit check (log only): off: turned off in the settings", Started.Run("tuneups"));
            }
            finally
            {
                // Turned back on because the setting is shared with later tests; the listener is
                // removed so it stops collecting.
                TarPitCheck.Setting.Value = true;
                Logger.Listeners.Remove(seen);
                Object.Destroy(pit);
                Object.Destroy(ground);
            }
        }
    }
}
