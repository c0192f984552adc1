// Stands in for the game's class Container: a chest, cart or grave, with its own inventory.
using UnityEngine;

public class Container : MonoBehaviour, Hoverable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;

    private Inventory m_inventory;

    private void Awake() => m_inventory = new Inventory(m_width, m_height);

    public Inventory GetInventory() => m_inventory;

    public string GetHoverName() => Localization.instance.Localize(m_name);
}
