// Stands in for the library mod Jotunn (GUID com.jotunn.jotunn): its plugin, and its creature manager, which keeps the
// creatures other mods add through it and gives each its cumulative level looks: a postfix on the game's
// LevelEffects.SetupLevelVisualization that shows every star level's equipment up to the creature's level. A dead
// creature's ragdoll carries a LevelEffects without a character, and there the postfix throws.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.30.2")]
    public class Main : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("com.jotunn.jotunn").Patch(AccessTools.Method(typeof(LevelEffects), "SetupLevelVisualization"),
                postfix: new HarmonyMethod(typeof(Managers.CreatureManager.Patches), nameof(Managers.CreatureManager.Patches.EnableCumulativeLevelEffects)));
        }
    }
}

namespace Jotunn.Managers
{
    public class CreatureManager
    {
        public static CreatureManager Instance { get; } = new CreatureManager();

        // The prefab names of the creatures added through Jotunn.
        public List<string> Creatures = new List<string>();

        public static class Patches
        {
            private static readonly AccessTools.FieldRef<LevelEffects, Character> s_character =
                AccessTools.FieldRefAccess<LevelEffects, Character>("m_character");

            // A custom creature of level N shows the children "level_2" to "level_N" under its LevelEffects.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void EnableCumulativeLevelEffects(LevelEffects __instance, int level)
            {
                Character character = s_character(__instance);
                if (!Instance.Creatures.Contains(Utils.GetPrefabName(character.gameObject))) return;
                for (int i = 2; i <= level; i++)
                {
                    Transform look = __instance.transform.Find("level_" + i);
                    if (look != null) look.gameObject.SetActive(true);
                }
            }
        }
    }
}
