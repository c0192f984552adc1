// Stands in for the mod AzuExtendedPlayerInventory (GUID Azumatt.AzuExtendedPlayerInventory): equipment slots shown in
// a row below the player's inventory, each showing what its getter gives for the local player, and its API
// (AzuEPI.API) through which other mods add slots of their own. Dropping an item a slot takes onto that slot puts it on.
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;

namespace AzuEPI
{
    [BepInPlugin("Azumatt.AzuExtendedPlayerInventory", "AzuExtendedPlayerInventory", "2.6.3")]
    public class AzuExtendedPlayerInventoryPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            // Its own slots for what the game's player wears.
            API.AddSlot("$azu_epi_trinket", p => p.m_trinketItem,
                i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket, -1);
            API.AddSlot("$azu_epi_weapon", p => p.GetCurrentWeapon(), i => i.IsWeapon(), -1);
            new Harmony("Azumatt.AzuExtendedPlayerInventory").Patch(AccessTools.Method(typeof(InventoryGui), "OnSelectedItem"),
                prefix: new HarmonyMethod(typeof(API), nameof(API.DropOnSlot)));
        }

        // Each frame every slot shows what its getter gives for the local player.
        private void Update()
        {
            Player player = Player.m_localPlayer;
            foreach (API.Slot slot in API.Slots) slot.Shown = player != null ? slot.Get(player) : null;
        }
    }

    public static class API
    {
        public sealed class Slot
        {
            public string Name;
            public Func<Player, ItemDrop.ItemData> Get;
            public Func<ItemDrop.ItemData, bool> Takes;
            public ItemDrop.ItemData Shown;
        }

        // In the order shown: slot i is the cell (i, the inventory's height).
        public static readonly List<Slot> Slots = new List<Slot>();

        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> s_drag =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");

        // A new slot at index (the end when out of range); a name already there is refused.
        public static bool AddSlot(string slotName, Func<Player, ItemDrop.ItemData> getItem,
            Func<ItemDrop.ItemData, bool> isValid, int index)
        {
            if (string.IsNullOrEmpty(slotName) || getItem == null || isValid == null
                || TryGetSlotIndexByName(slotName, out _, true)) return false;
            Slot slot = new Slot { Name = slotName, Get = getItem, Takes = isValid };
            if (index < 0 || index > Slots.Count) Slots.Add(slot);
            else Slots.Insert(index, slot);
            return true;
        }

        public static bool TryGetSlotIndexByName(string slotName, out int index, bool ignoreCase)
        {
            StringComparison how = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            index = Slots.FindIndex(s => string.Equals(s.Name, slotName, how));
            return index >= 0;
        }

        // The item held with the mouse dropped onto a slot's cell: put on when the slot takes it.
        internal static bool DropOnSlot(InventoryGui __instance, InventoryGrid grid, Vector2i pos)
        {
            Player player = Player.m_localPlayer;
            Inventory inventory = grid != null ? grid.GetInventory() : null;
            if (player == null || inventory != player.GetInventory() || pos.y != inventory.GetHeight()
                || pos.x < 0 || pos.x >= Slots.Count || s_drag(__instance) == null) return true;
            ItemDrop.ItemData drag = s_drag(__instance);
            if (Slots[pos.x].Takes(drag)) player.EquipItem(drag, true);
            s_drag(__instance) = null;
            return false;
        }
    }
}
