// Stands in for the game's class HotkeyBar: the bar of the local player's first inventory row (keys 1 to 8), each slot
// with its stack count.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class HotkeyBar : MonoBehaviour
{
    public class ElementData
    {
        public GameObject m_go;
        public TMP_Text m_amount;
    }

    private const int Slots = 8;

    // The slot each key gets a copy of, with an "amount" text child; without one, a plain slot is made.
    public GameObject m_elementPrefab;

    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
    private readonly List<ElementData> m_elements = new List<ElementData>();

    private void Update() => UpdateIcons(Player.m_localPlayer);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateIcons(Player player)
    {
        m_items.Clear();
        if (player == null || player.GetInventory() == null) return;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            if (item.m_gridPos.y == 0 && item.m_gridPos.x >= 0 && item.m_gridPos.x < Slots) m_items.Add(item);
        while (m_elements.Count < Slots) m_elements.Add(NewElement());
        foreach (ElementData e in m_elements)
            if (e.m_amount != null) e.m_amount.text = "";
        foreach (ItemDrop.ItemData item in m_items)
        {
            ElementData e = m_elements[item.m_gridPos.x];
            if (e.m_amount != null) e.m_amount.text = item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
        }
    }

    private ElementData NewElement()
    {
        GameObject go;
        if (m_elementPrefab != null) go = Instantiate(m_elementPrefab, transform);
        else
        {
            go = new GameObject("element", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            new GameObject("amount", typeof(RectTransform), typeof(TextMeshProUGUI)).transform.SetParent(go.transform, false);
        }
        Transform amount = go.transform.Find("amount");
        return new ElementData { m_go = go, m_amount = amount != null ? amount.GetComponent<TMP_Text>() : null };
    }
}
