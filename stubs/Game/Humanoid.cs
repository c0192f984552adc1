// Stands in for the game's class Humanoid: a character with an inventory that can pick items up and wear them (a
// weapon in the hand, a trinket), with the always-on effects and wear of what it wears.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_trinketItem;

    protected Inventory m_inventory = new Inventory(8, 4);

    // The always-on effects of what it wears.
    private readonly HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        UpdateEquipment(Time.fixedDeltaTime);
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    // Takes an item lying in the world into the inventory (the lying item itself, stacked where it can be); what doesn't
    // fit stays on the ground.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        ItemDrop.ItemData item = drop.m_itemData;
        if (!m_inventory.AddItem(item)) return false;
        Destroy(go);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_trinketItem);

    // Into its slot (a trinket's or the hand), taking off what was there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        if (IsItemEquiped(item)) return true;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket)
        {
            if (m_trinketItem != null) UnequipItem(m_trinketItem, triggerEquipEffects);
            m_trinketItem = item;
        }
        else
        {
            if (m_rightItem != null) UnequipItem(m_rightItem, triggerEquipEffects);
            m_rightItem = item;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipAllItems()
    {
        UnequipItem(m_rightItem, false);
        UnequipItem(m_trinketItem, false);
    }

    // After a change of what it wears: its effects follow.
    protected virtual void SetupEquipment() => UpdateEquipmentStatusEffects();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEquipmentStatusEffects()
    {
        HashSet<StatusEffect> now = new HashSet<StatusEffect>();
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_trinketItem })
            if (item != null && item.m_shared.m_equipStatusEffect != null) now.Add(item.m_shared.m_equipStatusEffect);
        List<StatusEffect> gone = new List<StatusEffect>();
        foreach (StatusEffect se in m_equipmentStatusEffects)
            if (!now.Contains(se)) gone.Add(se);
        foreach (StatusEffect se in gone) m_equipmentStatusEffects.Remove(se);
        m_equipmentStatusEffects.UnionWith(now);
    }

    // Each frame: what it wears wears down.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEquipment(float dt)
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_trinketItem })
            if (item != null && item.m_shared.m_useDurability) DrainEquipedItemDurability(item, dt);
    }

    // A worn item loses durability; once broken it comes off.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
    {
        item.m_durability -= item.m_shared.m_durabilityDrain * dt;
        if (item.m_durability > 0f) return;
        item.m_durability = 0f;
        UnequipItem(item, false);
    }

    // How many pieces of a set it wears.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetSetCount(string setName)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_trinketItem })
            if (item != null && !string.IsNullOrEmpty(setName) && item.m_shared.m_setName == setName) count++;
        return count;
    }
}
