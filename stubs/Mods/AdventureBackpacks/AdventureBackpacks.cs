// Stands in for the mod Adventure Backpacks (GUID vapok.mods.adventurebackpacks): its plugin, its checks on the game's
// ZNetView (a backpack's proxy object counts as owned and skips network setup), and the maker of a player's
// backpack proxy: a container without network data for the backpack's items.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace AdventureBackpacks
{
    [BepInPlugin("vapok.mods.adventurebackpacks", "Adventure Backpacks", "1.0.0")]
    public class AdventureBackpacks : BaseUnityPlugin
    {
        private void Awake()
        {
            var harmony = new Harmony("vapok.mods.adventurebackpacks");
            harmony.Patch(AccessTools.Method(typeof(ZNetView), "IsOwner"),
                prefix: new HarmonyMethod(typeof(Patches.ContainerPatches.ZNetViewIsOwnerPatch), "Prefix"));
            harmony.Patch(AccessTools.Method(typeof(ZNetView), "Awake"),
                prefix: new HarmonyMethod(typeof(Patches.ContainerPatches.ZNetViewAwakePatch), "Prefix"));
        }
    }
}

namespace AdventureBackpacks.Patches
{
    public static class ContainerPatches
    {
        public static class ZNetViewIsOwnerPatch
        {
            // A backpack's proxy has no network data, so nobody owns it: this game counts as its owner.
            public static bool Prefix(ZNetView __instance, ref bool __result)
            {
                if (__instance != null && __instance.gameObject.name.StartsWith("AB_BackpackProxy"))
                {
                    __result = true;
                    return false;
                }
                return true;
            }
        }

        public static class ZNetViewAwakePatch
        {
            // A backpack's proxy gets no network data.
            public static bool Prefix(ZNetView __instance) => !__instance.gameObject.name.StartsWith("AB_BackpackProxy");
        }
    }
}

namespace AdventureBackpacks.Extensions
{
    public static class PlayerExtensions
    {
        // The container the backpack's items are shown in, made beside the player.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Container GetBackpackContainerProxy(this Player player)
        {
            var go = new GameObject("AB_BackpackProxy");
            go.transform.position = player.transform.position;
            go.AddComponent<ZNetView>();
            return go.AddComponent<Container>();
        }
    }
}
