using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BetterUI;
using BetterUI.GameClasses;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tuneups.Tests
{
    public class BetterUITests
    {
        private static ZNetView View(string name, long owner)
        {
            var view = new GameObject(name).AddComponent<ZNetView>();
            view.GetZDO().SetOwner(owner);
            return view;
        }

        [Fact]
        public void CookingTimeShowsOnAStationAnotherGameRuns()
        {
            Started.Plugin();
            var raw = new GameObject("RawMeat").AddComponent<ItemDrop>();
            var station = new GameObject("piece_cookingstation");
            station.SetActive(false);
            station.AddComponent<ZNetView>();
            var cooking = station.AddComponent<CookingStation>();
            cooking.m_slots = new[] { new GameObject("slot0").transform };
            cooking.m_conversion.Add(new CookingStation.ItemConversion { m_from = raw, m_cookTime = 25f });
            station.SetActive(true);
            Player.m_localPlayer.GetInventory().AddItem(new ItemDrop.ItemData { m_dropPrefab = raw.gameObject });
            try
            {
                Assert.True(cooking.Interact(Player.m_localPlayer, false, false));
                EngineLoop.Frames(50);
                station.GetComponent<ZNetView>().GetZDO().SetOwner(2);
                Assert.Contains("\nRawMeat: 24s left", cooking.GetHoverText());
                List<string> status = Started.Run("tuneups");
                Assert.Contains(status, l => l.StartsWith("Cooking time on every station (BetterUI): on (shown ") &&
                                             l.EndsWith(" times for stations another game runs)"));
                Assert.Contains("Faster enemy HUD (BetterUI): off: the game's enemy HUD isn't the one this fix was made for", status);

                TuneupsPlugin.CookTime.Value = false;
                Assert.DoesNotContain("left", cooking.GetHoverText());
            }
            finally
            {
                TuneupsPlugin.CookTime.Value = true;
                Object.Destroy(cooking.m_slots[0].gameObject);
                Object.Destroy(station);
                Object.Destroy(raw.gameObject);
            }
        }

        [Fact]
        public void BetterUIsEnemyHudStillPutsTheLevelInFront()
        {
            Started.Plugin();
            var template = new GameObject("hud", typeof(RectTransform));
            new GameObject("Name", typeof(RectTransform)).AddComponent<TextMeshProUGUI>().transform.SetParent(template.transform, false);
            var hud = new GameObject("EnemyHud").AddComponent<EnemyHud>();
            hud.m_baseHud = template;
            var boar = new GameObject("Boar").AddComponent<Character>();
            boar.m_name = "Boar";
            boar.m_level = 2;
            boar.transform.position = new Vector3(3f, 0f, 0f);
            Main.enemyLevelStyle.Value = 1;
            try
            {
                EngineLoop.Frames(3);
                string name = hud.transform.Cast<Transform>().First().Find("Name").GetComponent<TMP_Text>().text;
                Assert.StartsWith("Lv.2 ", name);
                Assert.EndsWith(" Boar", name);
            }
            finally
            {
                Main.enemyLevelStyle.Value = 0;
                Object.Destroy(boar.gameObject);
                Object.Destroy(hud.gameObject);
                Object.Destroy(template);
            }
        }

        [Fact]
        public void SeesOnlyValidViewsAndCountsThoseOfOtherGames()
        {
            Started.Plugin();
            ZNetView.m_forceDisableInit = true;
            ZNetView invalid = new GameObject("Stone").AddComponent<ZNetView>();
            ZNetView.m_forceDisableInit = false;
            ZNetView remote = View("Remote", 2), ours = View("Ours", ZDOMan.GetSessionID());
            int shown = BetterUICookTimeFix.Shown;
            try
            {
                Assert.False(BetterUICookTimeFix.Sees(null));
                Assert.False(BetterUICookTimeFix.Sees(invalid));
                Assert.True(BetterUICookTimeFix.Sees(ours));
                Assert.Equal(shown, BetterUICookTimeFix.Shown);
                Assert.True(BetterUICookTimeFix.Sees(remote));
                Assert.Equal(shown + 1, BetterUICookTimeFix.Shown);
            }
            finally
            {
                BetterUICookTimeFix.Shown = shown;
                foreach (ZNetView v in new[] { invalid, remote, ours }) Object.Destroy(v.gameObject);
            }
        }

        [Fact]
        public void TheNameStepIsFoundInBetterUIsEnemyHudAndGuardedForHiddenBars()
        {
            List<CodeInstruction> code = PatchProcessor.GetOriginalInstructions(AccessTools.Method(typeof(BetterEnemyHud), "UpdateHudsPostfix"));
            int at = BetterUIHudFix.FindNameStep(code, out Label skip, out CodeInstruction loadHud, out var gui);
            Assert.True(at > 0);
            Assert.Equal("m_gui", gui.Name);

            List<CodeInstruction> guarded = BetterUIHudFix.SkipHiddenNames(code).ToList();
            Assert.Equal(code.Count + 4, guarded.Count);
            Assert.Equal(new[] { loadHud.opcode, OpCodes.Ldfld, OpCodes.Call, OpCodes.Brtrue },
                guarded.Skip(at).Take(4).Select(c => c.opcode));
            Assert.Equal(skip, guarded[at + 3].operand);

            // Without the string.Insert there is no name step, and the code stays as it was.
            List<CodeInstruction> other = PatchProcessor.GetOriginalInstructions(AccessTools.Method(typeof(BetterEnemyHud), "UpdateHudsPostfix"));
            other.RemoveAll(c => c.operand is System.Reflection.MethodInfo m && m.Name == "Insert");
            Assert.Equal(-1, BetterUIHudFix.FindNameStep(other, out _, out _, out _));
            Assert.Equal(other.Count, BetterUIHudFix.SkipHiddenNames(other).Count());
        }
    }
}
