// Stands in for the game's class InventoryGrid: the slots drawn for an inventory (yours, a chest's), each with its
// stack count.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier
    {
        Select
    }

    // The slot each cell gets a copy of: an InventoryElement whose m_amount is its count text. Without one, a plain
    // slot with an "amount" text is made.
    public GameObject m_elementPrefab;

    public Inventory m_inventory;

    private int m_width;
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();

    public Inventory GetInventory() => m_inventory;

    // One slot a cell, left to right and top to bottom; a stack of more than one shows its count.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        m_width = m_inventory.GetWidth();
        int cells = m_width * m_inventory.GetHeight();
        while (m_elements.Count < cells) m_elements.Add(NewElement());
        foreach (InventoryElement e in m_elements)
            if (e.m_amount != null) e.m_amount.text = "";
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            int i = item.m_gridPos.y * m_width + item.m_gridPos.x;
            if (i < 0 || i >= cells || item.m_gridPos.x >= m_width || m_elements[i].m_amount == null) continue;
            m_elements[i].m_amount.text = item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
        }
    }

    private InventoryElement NewElement()
    {
        if (m_elementPrefab != null)
        {
            GameObject copy = Instantiate(m_elementPrefab, transform);
            return copy.GetComponent<InventoryElement>() ?? copy.AddComponent<InventoryElement>();
        }
        GameObject go = new GameObject("element", typeof(RectTransform));
        go.transform.SetParent(transform, false);
        InventoryElement element = go.AddComponent<InventoryElement>();
        GameObject amount = new GameObject("amount", typeof(RectTransform));
        amount.transform.SetParent(go.transform, false);
        element.m_amount = amount.AddComponent<TextMeshProUGUI>();
        return element;
    }
}
