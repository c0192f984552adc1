// Stands in for the mod BetterUI (GUID MK_BetterUI): its plugin with the enemy level style setting, its cooking
// station hover (how long each slot's item has left, on stations this game runs) and its enemy HUD (the level
// number put in front of a health bar's name).
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace BetterUI
{
    [BepInPlugin("MK_BetterUI", "BetterUI", "1.0.0")]
    public class Main : BaseUnityPlugin
    {
        // 0 no level number, 1 the number in front of the name (PrefixLevelNumber), 2 the number and the stars (Both).
        public static ConfigEntry<int> enemyLevelStyle;

        private void Awake()
        {
            enemyLevelStyle = Config.Bind("Enemy HUD", "Enemy level style", 0, "0 none, 1 level number, 2 level number and stars");
            var harmony = new Harmony("MK_BetterUI");
            harmony.Patch(AccessTools.Method(typeof(CookingStation), "GetHoverText"),
                postfix: new HarmonyMethod(typeof(Patches.HoverText), nameof(Patches.HoverText.CookingStationHover)));
            harmony.Patch(AccessTools.Method(typeof(EnemyHud), "UpdateHuds"),
                postfix: new HarmonyMethod(typeof(GameClasses.BetterEnemyHud), nameof(GameClasses.BetterEnemyHud.UpdateHudsPostfix)));
        }
    }
}

namespace BetterUI.Patches
{
    public static class HoverText
    {
        private delegate void SlotFn(CookingStation station, int slot, out string itemName, out float cookedTime,
            out CookingStation.Status status, out bool cheated);

        private static readonly SlotFn s_getSlot =
            AccessTools.MethodDelegate<SlotFn>(AccessTools.Method(typeof(CookingStation), "GetSlot"));
        private static readonly AccessTools.FieldRef<CookingStation, ZNetView> s_nview =
            AccessTools.FieldRefAccess<CookingStation, ZNetView>("m_nview");

        // The postfix on the game's hover text; a Harmony postfix can't return the bool PatchCookingStation gives.
        public static void CookingStationHover(CookingStation __instance, ref string __result) =>
            PatchCookingStation(__instance, ref __result);

        // Adds how long each slot's raw item has left; only the game that runs the station is trusted with it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool PatchCookingStation(CookingStation station, ref string text)
        {
            ZNetView nview = s_nview(station);
            if (!nview.IsOwner()) return false;
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                s_getSlot(station, i, out string item, out float time, out CookingStation.Status status, out _);
                if (item.Length == 0 || status == CookingStation.Status.Done) continue;
                CookingStation.ItemConversion conversion = station.m_conversion.Find(c => c.m_from != null && Utils.GetPrefabName(c.m_from.gameObject) == item);
                if (conversion == null) continue;
                text += string.Format(CultureInfo.InvariantCulture, "\n{0}: {1:F0}s left", item, conversion.m_cookTime - time);
            }
            return true;
        }
    }
}

namespace BetterUI.GameClasses
{
    public static class BetterEnemyHud
    {
        // Puts the level number in front of each bar's name when the enemy level style says so.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateHudsPostfix(Dictionary<Character, EnemyHud.HudData> ___m_huds)
        {
            foreach (EnemyHud.HudData hud in ___m_huds.Values)
            {
                if (hud.m_name == null || hud.m_character == null) continue;
                if (Main.enemyLevelStyle.Value != 0)
                    hud.m_name.text = hud.m_name.text.Insert(0, "Lv." + hud.m_character.GetLevel() + " ");
            }
        }
    }
}
