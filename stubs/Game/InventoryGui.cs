// Stands in for the game's class InventoryGui: the inventory and crafting window; here dragging items between slots and
// upgrading an item at a station.
using System.Runtime.CompilerServices;
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    // How many extra items a station that can give a bonus yield gives.
    public int m_craftBonusAmount = 1;

    // Whether the window is open.
    public bool m_visible;

    // The item the chosen upgrade is for (null for no upgrade).
    public ItemDrop.ItemData m_craftUpgradeItem;

    // The item picked up with the mouse, and the inventory it came from.
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;

    // Upgrading: the old item goes and a new one a quality higher comes in its place. An upgrader station (the Forge of
    // Potential) keeps the item's wear; another gives it full durability, as a new item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        ItemDrop.ItemData old = m_craftUpgradeItem;
        Inventory inventory = player != null ? player.GetInventory() : null;
        if (old == null || inventory == null || !inventory.ContainsItem(old)) return;
        CraftingStation station = player.GetCurrentCraftingStation();
        bool upgrader = station != null && station.m_upgrader;
        if (player.IsItemEquiped(old)) player.UnequipItem(old, false);
        ItemDrop.ItemData made = old.Clone();
        made.m_quality = old.m_quality + 1;
        made.m_durability = upgrader ? old.m_durability : made.GetMaxDurability();
        inventory.RemoveItem(old);
        if (!inventory.AddItem(made, old.m_gridPos)) inventory.AddItem(made);
        m_craftUpgradeItem = null;
    }

    // A click on a slot: picks its item up, or puts the item held down there (swapping with what lies there in the same
    // inventory).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Inventory inventory = grid != null ? grid.GetInventory() : null;
        if (inventory == null) return;
        if (m_dragItem == null)
        {
            m_dragItem = item;
            m_dragInventory = item != null ? inventory : null;
            return;
        }
        if (m_dragInventory == inventory)
        {
            if (item != null && item != m_dragItem) item.m_gridPos = m_dragItem.m_gridPos;
            m_dragItem.m_gridPos = pos;
        }
        else if (item == null && m_dragInventory != null && inventory.AddItem(m_dragItem, pos))
        {
            m_dragInventory.RemoveItem(m_dragItem);
        }
        m_dragItem = null;
        m_dragInventory = null;
    }
}
