/*
 * Tests the noclip console command, which flies through walls and ground; its option that hides
 * the player from creatures, spawners and raids; its argument parsing; and the landing step that
 * lifts a player out of rock. All tests share the local player, the static fly speed and the
 * DevCommands settings. Each try block therefore ends with a finally that restores these values
 * and turns noclip off through the command. Private game fields are read and written through
 * Harmony field references.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tuneups.Tests
{
    // Issue 4: the console command noclip and "noclip makes you undetectable".
    public class NoClipTests
    {
        /// <summary>
        /// Built once: the player's ghost flag that hiding sets, a monster's current target, and
        /// the altitude field the landing step updates.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, bool> s_ghost = AccessTools.FieldRefAccess<Player, bool>("m_ghostMode");
        private static readonly AccessTools.FieldRef<MonsterAI, Character> s_target = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<Character, float> s_maxAir = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

        /// <summary>
        /// Rebuilds the exact on-message, so the speed in it must equal Character.m_debugFlySpeed
        /// at the time of the call.
        /// </summary>
        private static string On(int speed) => "Noclip on: fly through walls, rock and the ground with the fly keys (Space up, Left Ctrl down, "
            + "Shift faster; speed " + speed + "). Creatures, spawners and raids don't notice you. noclip again to land.";

        [Fact]
        public void NoclipFliesWithoutCollisionsAndLandsAgain()
        {
            Started.Plugin();
            Player p = Player.m_localPlayer;
            CapsuleCollider col = p.GetComponent<CapsuleCollider>();
            // The fly speed is static and the speed arguments below change it, so it is saved here
            // and restored in finally.
            int speed = Character.m_debugFlySpeed;
            try
            {
                Assert.Equal(new[] { On(speed) }, Started.Run("noclip"));
                // Noclip on means debug flying with the capsule collider disabled.
                Assert.True(p.IsDebugFlying() && p.InDebugFlyMode() && !col.enabled);
                Assert.Equal("Noclip on", MessageHud.s_shown[^1]);
                // An explicit on or off that matches the current state only reports it and does
                // not toggle.
                Assert.Equal(new[] { "noclip is already on." }, Started.Run("noclip on"));
                Assert.Contains("noclip console command: added (on now, 0 s)", Started.Run("tuneups"));

                Assert.Equal(new[] { "Noclip off." }, Started.Run("noclip"));
                Assert.True(!p.IsDebugFlying() && !p.InDebugFlyMode() && col.enabled);
                Assert.Equal(new[] { "noclip is already off." }, Started.Run("noclip off"));
                Assert.Equal(new[] { "noclip: 'x' isn't on, off or a speed (1 to 1000). Usage: noclip [on | off | speed]" }, Started.Run("noclip x"));

                // A speed sets the fly speed and toggles, as the description's "noclip 40 ... as fly 40 does".
                Assert.Equal(new[] { On(40) }, Started.Run("noclip 40"));
                // A speed always toggles, so "noclip 30" while on turns noclip off yet still
                // stores 30 as the fly speed.
                Assert.Equal(new[] { "Noclip off." }, Started.Run("noclip 30"));
                Assert.Equal(30, Character.m_debugFlySpeed);

                // The setting turned off while noclip is on ends it and takes the command away.
                Started.Run("noclip on");
                // Turning the setting off while noclip is on ends it, re-enables the collider and
                // removes the command.
                DevCommands.NoClipSetting.Value = false;
                Assert.True(!NoClip.On && col.enabled && !p.IsDebugFlying());
                Assert.Equal(new[] { "Unknown command: noclip" }, Started.Run("noclip"));
                Assert.Contains("noclip console command: not added: turned off in the settings", Started.Run("tuneups"));
            }
            finally
            {
                // The setting is restored first because "noclip off" only exists while the setting
                // is on.
                DevCommands.NoClipSetting.Value = true;
                if (NoClip.On) Started.Run("noclip off");
                Character.m_debugFlySpeed = speed;
            }
        }

        [Fact]
        public void WhileNoclipIsOnCreaturesAndSpawnersDontNoticeYou()
        {
            Started.Plugin();
            Player p = Player.m_localPlayer;
            GameObject holder = GameFixesTests.Holder(), prefab = GameFixesTests.Prefab(holder, "Boar");
            var boar = new GameObject("Boar");
            boar.transform.position = new Vector3(3f, 0f, 0f);
            Character beast = boar.AddComponent<Character>();
            MonsterAI ai = boar.AddComponent<MonsterAI>();
            // The monster already targets the player, so the null target after noclip shows that
            // hiding clears an existing target as well as blocking new ones.
            s_target(ai) = p;
            CreatureSpawner spawner = new GameObject("Spawner_Boar").AddComponent<CreatureSpawner>();
            spawner.m_creaturePrefab = prefab;
            try
            {
                Started.Run("noclip");
                Assert.True(NoClipHide.Hiding && s_ghost(p));
                Assert.Null(ai.GetTargetCreature());
                Assert.False(BaseAI.IsEnemy(beast, p));
                Assert.Null(ai.FindEnemy());
                // UpdateSpawner is called directly; m_spawned staying null means nothing spawned
                // while the player was hidden.
                spawner.UpdateSpawner();
                Assert.Null(spawner.m_spawned);
                Assert.Contains(p, Player.GetAllPlayers());   // the game's list is given back after each check
                Assert.Contains(Started.Run("tuneups"), l => l.StartsWith("noclip makes you undetectable: on, you are undetectable now ("));

                // The setting turned off while noclip is on takes the hiding away; noclip stays on.
                DevCommands.HideSetting.Value = false;
                // The hide setting is separate from noclip: switching it off ends hiding at once
                // and the monster finds the player again, and switching it on restores hiding
                // without toggling noclip.
                Assert.True(NoClip.On && !NoClipHide.Hiding && !s_ghost(p));
                Assert.Equal(p, ai.FindEnemy());
                DevCommands.HideSetting.Value = true;
                Assert.True(NoClipHide.Hiding && s_ghost(p));

                Started.Run("noclip");
                Assert.True(!NoClipHide.Hiding && !s_ghost(p) && BaseAI.IsEnemy(beast, p));
                spawner.UpdateSpawner();
                // Once noclip is off the spawner spawns again, so finally destroys the spawned
                // creature too.
                Assert.NotNull(spawner.m_spawned);
            }
            finally
            {
                DevCommands.HideSetting.Value = true;
                if (NoClip.On) Started.Run("noclip off");
                Object.Destroy(spawner.m_spawned);
                Object.Destroy(spawner.gameObject);
                Object.Destroy(boar);
                Object.Destroy(holder);
            }
        }

        /// <summary>
        /// Each row gives the line, the current state, the expected return, the wanted state, speed
        /// and error. "OFF" in capitals is accepted; 0 and 1001 fall outside 1 to 1000; three words
        /// are too many.
        /// </summary>
        [Theory]
        [InlineData("noclip OFF", true, true, false, 0, null)]
        [InlineData("noclip 0", false, false, true, 0, "'0' isn't on, off or a speed (1 to 1000)")]
        [InlineData("noclip 1001", false, false, true, 0, "'1001' isn't on, off or a speed (1 to 1000)")]
        [InlineData("noclip on now", false, false, true, 0, "too many words")]
        public void ParseTogglesSwitchesOrSetsASpeed(string line, bool on, bool ok, bool want, int speed, string error)
        {
            // Parse receives the whole split line, command word included.
            Assert.Equal(ok, NoClip.Parse(line.Split(' '), on, out bool w, out int s, out string e));
            Assert.Equal((want, speed, error), (w, s, e));
        }

        [Fact]
        public void TurnedOffInsideRockYouStandOnTheNearestOpenSpotAbove()
        {
            Started.Plugin();
            Player p = Player.m_localPlayer;
            CapsuleCollider col = p.GetComponent<CapsuleCollider>();
            // The collider's centre is saved and put back in finally.
            Vector3 center = col.center;
            col.center = new Vector3(0f, 1f, 0f);   // the body stands on its feet, as the game's player does
            var rock = new GameObject("rock1");
            // The static_solid layer makes the landing check count this as rock, and the message
            // names both object and layer.
            rock.layer = LayerMask.NameToLayer("static_solid");
            rock.transform.position = new Vector3(0f, -1f, 0f);
            // The mesh spans −4 to 4 in height, so placed at y = −1 it reaches from −5 to 3 and
            // encloses the player at the origin.
            rock.AddComponent<MeshCollider>().sharedMesh = new Mesh { vertices = new[] { new Vector3(-5f, -4f, -5f), new Vector3(5f, 4f, 5f) } };
            try
            {
                Started.Run("noclip");
                Assert.Equal(new[] { "Noclip off. You were inside rock1 (static_solid): moved 3.1 m up to the nearest open spot." }, Started.Run("noclip"));
                // The rock's top is at 3, and the player lands 0.1 m above it at 3.1; the altitude
                // field is set to the same height.
                Assert.Equal(3.1f, p.transform.position.y, 3);
                Assert.True(col.enabled);
                Assert.Equal(3.1f, s_maxAir(p), 3);

                // Server Devcommands' own noclip still on: collisions stay off with it and nothing moves.
                Started.Run("noclip");
                p.transform.position = Vector3.zero;
                // While ServerDevcommands.FlyFeatures.NoClip is true, turning this noclip off
                // leaves collisions off and does not move the player.
                ServerDevcommands.FlyFeatures.NoClip = true;
                Assert.Equal(new[] { "Noclip off." }, Started.Run("noclip"));
                ServerDevcommands.FlyFeatures.NoClip = false;
                Assert.True(p.transform.position == Vector3.zero && !col.enabled);

                // Rock reaching higher than the climb may go: left there.
                rock.transform.localScale = new Vector3(1f, 200f, 1f);
                // The collider is re-enabled because the previous case left it off; scaled 200
                // times in height, the rock reaches far above the climb limit.
                col.enabled = true;
                Started.Run("noclip");
                Assert.Equal(new[] { "Noclip off. You are inside rock1 (static_solid) and no open spot was found above; the game's own checks take over." }, Started.Run("noclip"));
                // With no open spot found, the player stays where they were.
                Assert.True(p.transform.position == Vector3.zero);
            }
            finally
            {
                ServerDevcommands.FlyFeatures.NoClip = false;
                if (NoClip.On) Started.Run("noclip off");
                Object.Destroy(rock);
                col.center = center;
                col.enabled = true;
                p.transform.position = Vector3.zero;
            }
        }
    }
}
