/*
 * Tests the feature that reloads creatures loaded before the host's LetMeTameYou tame list
 * arrived, and the guard on the Hearth Below cave digging key. The reload test uses
 * TroughTests.World to load creatures as a client, sends the list, and checks which objects were
 * replaced, left alone or counted. The digging test presses the key and checks that the feature
 * reports off without patching anything. The last test calls Decide and Counts directly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Lmty = global::LetMeTameYou.LetMeTameYou;

namespace Tuneups.Tests
{
    public class TameDigTests
    {
        [Fact]
        public void CreaturesLoadedBeforeTheHostsTameListAreReloaded()
        {
            // World disposes at the end of the test and puts back the singletons and tame list it
            // replaced.
            using var world = new TroughTests.World();
            // Neither prefab is tameable when the world loads.
            GameObject wolf = world.Creature("Wolf", false), boar = world.Creature("Boar", false);
            world.Load();
            ZNet net = world.Make("_ZNet").AddComponent<ZNet>();
            net.m_isServer = false;
            // Calling the private peer-info handler marks when the host let this client in; the
            // log line below measures time from this point.
            AccessTools.Method(typeof(ZNet), "RPC_PeerInfo").Invoke(net, new object[] { new ZRpc(), new ZPackage() });
            ZNetView live = Object.Instantiate(wolf, new Vector3(5f, 0f, 0f), Quaternion.identity).GetComponent<ZNetView>();
            ZNetView dying = Object.Instantiate(wolf, new Vector3(-5f, 0f, 0f), Quaternion.identity).GetComponent<ZNetView>();
            ZNetView pig = Object.Instantiate(boar, new Vector3(0f, 0f, 5f), Quaternion.identity).GetComponent<ZNetView>();
            // Zero health makes this wolf the dying one, which should be left alone.
            dying.GetComponent<Character>().SetHealth(0f);
            // The ZDO is kept because the view itself is destroyed when the creature is reloaded.
            ZDO liveData = live.GetZDO();
            int reloaded = LmtyReload.Reloaded, skipped = LmtyReload.Skipped;
            // Ten frames let the creatures load before the tame list exists.
            EngineLoop.Frames(10);

            // The host's tame list arrives: wolves are tameable from now on.
            Lmty.customTamesList["Wolf"] = new Lmty.TameConfig { consumeItems = "RawMeat" };
            global::LetMeTameYou.TameManager.UpdatesFromServer();
            // A destroyed Unity object compares equal to null through ==, so this checks that the
            // old view is gone.
            Assert.True(live == null);
            Assert.False(world.Loaded.ContainsKey(liveData));
            Assert.Contains(dying, world.Loaded.Values);
            // Boars are not on the list yet, so the pig is not reloaded.
            Assert.Contains(pig, world.Loaded.Values);
            // A new instance for the same ZDO appears one frame later and now has Tameable.
            EngineLoop.Frame();
            Assert.NotNull(world.Loaded[liveData].GetComponent<Tameable>());
            Assert.Null(dying.GetComponent<Tameable>());
            Assert.Equal((reloaded + 1, skipped + 1), (LmtyReload.Reloaded, LmtyReload.Skipped));
            Assert.Matches(@"tame list from the host arrived 0\.\d s after the host let you in; 3 creatures had loaded by then, 2 of them without taming: reloaded Wolf x1; left alone Wolf \(dying\) x1\.", Started.Log());
            Assert.Contains("Reload creatures loaded before the tame list (LetMeTameYou): on (" + LmtyReload.Reloaded + " creatures reloaded, " +
                LmtyReload.Skipped + " left alone, in " + LmtyReload.Joins + " join", string.Join("\n", Started.Run("tuneups")));

            // The hosting game reloads nothing.
            net.m_isServer = true;
            // Adding the boar on the hosting game must not change the reload counter.
            Lmty.customTamesList["Boar"] = new Lmty.TameConfig { consumeItems = "" };
            global::LetMeTameYou.TameManager.UpdatesFromServer();
            Assert.Contains(pig, world.Loaded.Values);
            Assert.Equal(reloaded + 1, LmtyReload.Reloaded);
        }

        [Fact]
        public void CaveDiggingKeySaysWhyItIsOffAndLeavesHearthBelowAlone()
        {
            Started.Plugin();
            bool digging = HearthDig.Digging.Value;
            // The key is held for one frame.
            EngineLoop.Press(KeyCode.H);
            EngineLoop.Frame();
            EngineLoop.Release(KeyCode.H);

            const string why = "off: Hearth Below's digging code isn't the one this was made for (Hearth Below 0.7.0)";
            Assert.Contains("Cave digging key (Hearth Below): " + why, Started.Run("tuneups"));
            // The log gives four 16-digit hex fingerprints of the found code and the one this was
            // made for.
            Assert.Matches(new Regex("its code's fingerprints are IsDigTool [0-9a-f]{16}, carving [0-9a-f]{16}, hit [0-9a-f]{16}, hit end [0-9a-f]{16}; this was made for 4eb25fe7a4d3644a"), Started.Log());
            Assert.Contains("Cave digging key pressed but not used: " + why + ".", Started.Log());
            // The press leaves the Digging setting unchanged, and no Harmony patch is put on
            // IsDigTool.
            Assert.Equal(digging, HearthDig.Digging.Value);
            Assert.Null(Harmony.GetPatchInfo(AccessTools.Method("HearthBelow.Digging.DigSettings:IsDigTool")));
        }

        [Fact]
        public void DecideReasonsInOrderAndCountsOrdering()
        {
            // Every reason holds at first. Each round clears the reason just reported, so the
            // rounds show the order in which Decide checks them, ending in null.
            var all = new LmtyReload.Facts { PrefabTameable = true, Persistent = false, Dead = true, YourMount = true, PlayerOn = true, LeashMode = 1, PackBeastsThing = true };
            var expected = new[] { "not saved with the world", "dying", "your mount", "someone rides it", "led on a PackBeasts leash", "dragged or hung up with PackBeasts", null };
            var seen = new List<string>();
            for (int i = 0; i < expected.Length; i++)
            {
                LmtyReload.Verdict v = LmtyReload.Decide(all, out string why);
                // A reason always comes with Skip, and no reason with Reload.
                Assert.Equal(why == null ? LmtyReload.Verdict.Reload : LmtyReload.Verdict.Skip, v);
                seen.Add(why);
                if (i == 0) all.Persistent = true; else if (i == 1) all.Dead = false; else if (i == 2) all.YourMount = false;
                else if (i == 3) all.PlayerOn = false; else if (i == 4) all.LeashMode = 0; else all.PackBeastsThing = false;
            }
            Assert.Equal(expected, seen);
            LmtyReload.Decide(new LmtyReload.Facts { PrefabTameable = true, Persistent = true, LeashMode = 2 }, out string tied);
            Assert.Equal("tied up with PackBeasts", tied);
            // A creature whose instance is already tameable is left as it is, even when it is
            // dead.
            Assert.Equal(LmtyReload.Verdict.Leave, LmtyReload.Decide(new LmtyReload.Facts { PrefabTameable = true, InstanceTameable = true, Dead = true }, out _));
            // Without a tameable prefab, Decide returns Leave.
            Assert.Equal(LmtyReload.Verdict.Leave, LmtyReload.Decide(new LmtyReload.Facts { Persistent = true }, out _));

            // Largest count comes first, and ties go by name, not by insertion order (Deer was
            // added first).
            Assert.Equal("Wolf x2, Boar x1, Deer x1", LmtyReload.Counts(new Dictionary<string, int> { ["Deer"] = 1, ["Wolf"] = 2, ["Boar"] = 1 }));
            Assert.Equal("", LmtyReload.Counts(new Dictionary<string, int>()));
        }
    }
}
