/*
 * Checks the Tuneups fixes for BetterUI. One fix shows cooking time on a cooking station run by
 * another game, counting each such view it lets through. The other guards BetterUI's enemy HUD so
 * a hidden bar's name step is skipped. The first test cooks on a shared kitchen fixture, hands the
 * station to another owner and reads the hover text. The HUD test works on
 * BetterEnemyHud.UpdateHudsPostfix's IL: it finds the string.Insert name step and checks the four
 * instructions inserted before it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BetterUI.GameClasses;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tuneups.Tests
{
    public class BetterUITests
    {
        [Fact]
        public void CookingTimeShowsOnAStationAnotherGameRuns()
        {
            Started.Plugin();
            using var kitchen = new GameFixesTests.Kitchen(new Vector3(3f, 0f, 0f), 1);
            CookingStation cooking = kitchen.Station;
            Player.m_localPlayer.GetInventory().AddItem(new ItemDrop.ItemData { m_dropPrefab = kitchen.Raw });
            try
            {
                // Puts the raw meat from the inventory on the station. The 50 frames then let
                // cooking start before ownership moves to game 2.
                Assert.True(cooking.Interact(Player.m_localPlayer, false, false));
                EngineLoop.Frames(50);
                cooking.GetComponent<ZNetView>().GetZDO().SetOwner(2);
                // The time must still show once another game owns the station, which is the case
                // the fix covers.
                Assert.Contains("\nRawMeat: 29s left", cooking.GetHoverText());
                List<string> status = Started.Run("tuneups");
                Assert.Contains(status, l => l.StartsWith("Cooking time on every station (BetterUI): on (shown ") &&
                                             l.EndsWith(" times for stations another game runs)"));
                // The HUD fix reports itself off in this run, because the enemy HUD found isn't
                // the one it was made for.
                Assert.Contains("Faster enemy HUD (BetterUI): off: the game's enemy HUD isn't the one this fix was made for", status);

                TuneupsPlugin.CookTime.Value = false;
                Assert.DoesNotContain("left", cooking.GetHoverText());
            }
            finally { TuneupsPlugin.CookTime.Value = true; }
        }

        [Fact]
        public void SeesOnlyValidViewsAndCountsThoseOfOtherGames()
        {
            Started.Plugin();
            ZNetView.m_forceDisableInit = true;
            ZNetView invalid = new GameObject("Stone").AddComponent<ZNetView>();
            ZNetView.m_forceDisableInit = false;
            ZNetView remote = BackpacksTests.View("Remote", 2), ours = BackpacksTests.View("Ours");
            int shown = BetterUICookTimeFix.Shown;
            try
            {
                // Null and a view with no ZDO are not seen. A view we own is seen but not counted.
                Assert.False(BetterUICookTimeFix.Sees(null));
                Assert.False(BetterUICookTimeFix.Sees(invalid));
                Assert.True(BetterUICookTimeFix.Sees(ours));
                Assert.Equal(shown, BetterUICookTimeFix.Shown);
                // Only a view owned by another game raises Shown, here by exactly 1.
                Assert.True(BetterUICookTimeFix.Sees(remote));
                Assert.Equal(shown + 1, BetterUICookTimeFix.Shown);
            }
            finally
            {
                // Shown is a shared static counter, so it is put back for the other tests.
                BetterUICookTimeFix.Shown = shown;
                foreach (ZNetView v in new[] { invalid, remote, ours }) Object.Destroy(v.gameObject);
            }
        }

        [Fact]
        public void TheNameStepIsFoundInBetterUIsEnemyHudAndGuardedForHiddenBars()
        {
            List<CodeInstruction> code = PatchProcessor.GetOriginalInstructions(AccessTools.Method(typeof(BetterEnemyHud), "UpdateHudsPostfix"));
            // FindNameStep returns the index where the guard goes. It also gives out the label to
            // jump to, the instruction that loads the HUD and the field holding its GUI.
            int at = BetterUIHudFix.FindNameStep(code, out Label skip, out CodeInstruction loadHud, out var gui);
            Assert.True(at > 0);
            Assert.Equal("m_gui", gui.Name);

            List<CodeInstruction> guarded = BetterUIHudFix.SkipHiddenNames(code).ToList();
            // Exactly four instructions are added, all at the found index. They load the HUD, read
            // m_gui, make a call, and branch to the skip label when that call returns true.
            Assert.Equal(code.Count + 4, guarded.Count);
            Assert.Equal(new[] { loadHud.opcode, OpCodes.Ldfld, OpCodes.Call, OpCodes.Brtrue },
                guarded.Skip(at).Take(4).Select(c => c.opcode));
            Assert.Equal(skip, guarded[at + 3].operand);

            // Without the string.Insert there is no name step, and the code stays as it was.
            List<CodeInstruction> other = PatchProcessor.GetOriginalInstructions(AccessTools.Method(typeof(BetterEnemyHud), "UpdateHudsPostfix"));
            // Removing every call to a method named Insert takes away what FindNameStep looks for.
            // It must then give -1, and SkipHiddenNames must add nothing.
            other.RemoveAll(c => c.operand is System.Reflection.MethodInfo m && m.Name == "Insert");
            Assert.Equal(-1, BetterUIHudFix.FindNameStep(other, out _, out _, out _));
            Assert.Equal(other.Count, BetterUIHudFix.SkipHiddenNames(other).Count());
        }
    }
}
