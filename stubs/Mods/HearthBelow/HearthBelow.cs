// Stands in for the mod Hearth Below (GUID Azumatt.HearthBelow): its plugin with the server's Voxel Digging switch,
// which tools dig caves, and its two patches: the one around a weapon's terrain hit (notes that a pickaxe swing is
// hitting the ground, and whether it is the local player's) and the one on a ground change made by such a hit (carves
// a cave instead of the game's dig). Nothing here runs a swing, so the patches are not applied to the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace HearthBelow
{
    [BepInPlugin("Azumatt.HearthBelow", "HearthBelow", "0.7.0")]
    public class HearthBelowPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> VoxelDigging;

        private void Awake()
        {
            VoxelDigging = Config.Bind("1 - General", "Voxel Digging", true, "Pickaxe hits carve caves (the server's setting).");
        }
    }
}

namespace HearthBelow.Digging
{
    public static class DigSettings
    {
        // A tool whose terrain hit changes the ground (a pickaxe) digs caves while Voxel Digging is on.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsDigTool(ItemDrop.ItemData item)
        {
            GameObject hit = item?.m_shared?.m_spawnOnHitTerrain;
            return (HearthBelowPlugin.VoxelDigging == null || HearthBelowPlugin.VoxelDigging.Value)
                   && hit != null && hit.GetComponentInChildren<TerrainOp>(true) != null;
        }
    }
}

namespace HearthBelow.Patches
{
    public static class Attack_SpawnOnHitTerrain_Patch
    {
        public static bool InTerrainAttack;
        public static bool LocalPlayerSwing;

        public static void Prefix(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            InTerrainAttack = Digging.DigSettings.IsDigTool(___m_weapon);
            LocalPlayerSwing = ___m_character != null && ___m_character == Player.m_localPlayer;
        }

        public static Exception Finalizer(Exception __exception)
        {
            InTerrainAttack = false;
            LocalPlayerSwing = false;
            return __exception;
        }
    }

    public static class TerrainOp_Awake_Patch
    {
        // Where caves were carved.
        public static readonly List<Vector3> Carved = new List<Vector3>();

        // A dig tool's hit carves a cave where it hit; the game's own change to the ground is switched off.
        public static void Prefix(TerrainOp __instance)
        {
            if (!Attack_SpawnOnHitTerrain_Patch.InTerrainAttack || TerrainOp.m_forceDisableTerrainOps) return;
            Carved.Add(__instance.transform.position);
            __instance.enabled = false;
        }
    }
}
