// Stands in for the mod PortablePals (GUID meldurson.valheim.PortablePals, the one Tuneups' soft dependency names): its
// pal stones ("$palstone..." items), its catch that keeps a creature in a stone's own item data (PP_Prefab, PP_Name,
// PP_Lvl) and takes the creature out of the world, and its check whether a stone is empty.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace PortablePals
{
    [BepInPlugin("meldurson.valheim.PortablePals", "PortablePals", "0.3.3")]
    public class PortablePalsPlugin : BaseUnityPlugin
    {
    }

    public static class SharedContent
    {
        // A pal stone with no creature kept in it.
        public static bool IsEmptyPalStone(ItemDrop.ItemData item) =>
            item.m_shared.m_name.StartsWith("$palstone", StringComparison.OrdinalIgnoreCase)
            && (!item.m_customData.TryGetValue("PP_Prefab", out string prefab) || prefab.Length == 0);
    }

    public static class CatchPal
    {
        // The creature goes into the stone: its prefab, the name a player gave it (the game keeps it as "TamedName")
        // and its level, on the stone's item; the creature leaves the world.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveCreatureToItem(Character character, ItemDrop.ItemData item)
        {
            ZNetView view = character.GetComponent<ZNetView>();
            item.m_customData["PP_Prefab"] = Utils.GetPrefabName(character.gameObject);
            item.m_customData["PP_Name"] = view != null && view.IsValid() ? view.GetZDO().GetString("TamedName") : "";
            item.m_customData["PP_Lvl"] = character.GetLevel().ToString(CultureInfo.InvariantCulture);
            UnityEngine.Object.Destroy(character.gameObject);
        }
    }
}
