// Stands in for the game's class Inventory: a grid of item slots (a player's, a chest's); items stack up to their kind's
// stack size.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class Inventory
{
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;

    public int GetHeight() => m_height;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    // Into stacks of the same item that have room first, then into empty slots, the item itself taking the last part.
    // What doesn't fit stays in item.m_stack, and the result is false.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory)
            if (left > 0 && SameKind(stack, item)) left -= Fill(stack, left);
        int max = item.m_shared.m_maxStackSize < 1 ? 1 : item.m_shared.m_maxStackSize;
        for (int y = 0; y < m_height && left > 0; y++)
            for (int x = 0; x < m_width && left > 0; x++)
            {
                if (GetItemAt(x, y) != null) continue;
                ItemDrop.ItemData put = left <= max ? item : item.Clone();
                put.m_stack = left <= max ? left : max;
                put.m_gridPos = new Vector2i(x, y);
                m_inventory.Add(put);
                left -= put.m_stack;
            }
        if (left <= 0) return true;
        item.m_stack = left;
        return false;
    }

    // Into one slot: stacked onto the same item there, or into it when empty.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        ItemDrop.ItemData there = GetItemAt(pos.x, pos.y);
        if (there == null)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
            return true;
        }
        if (!SameKind(there, item)) return false;
        item.m_stack -= Fill(there, item.m_stack);
        return item.m_stack <= 0;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;

    // Moves up to amount onto the stack; how many it took.
    private static int Fill(ItemDrop.ItemData stack, int amount)
    {
        int room = stack.m_shared.m_maxStackSize - stack.m_stack;
        int moved = room < amount ? room : amount;
        if (moved <= 0) return 0;
        stack.m_stack += moved;
        return moved;
    }
}
