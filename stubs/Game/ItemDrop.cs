// Stands in for the game's class ItemDrop: an item lying in the world (or an item prefab), with its ItemData; the
// ItemData is the item itself wherever it is (on the ground, in an inventory, worn), its SharedData what all items of
// its kind have in common.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            Material,
            Consumable,
            OneHandedWeapon,
            TwoHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Legs,
            Trinket
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public HitData.DamageTypes m_damages;
            public float m_armor;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_durabilityDrain = 1f;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public string m_setName = "";
            public StatusEffect m_equipStatusEffect;
            public float m_maxAdrenaline;
            public float m_movementModifier;
            public GameObject m_spawnOnHitTerrain;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        // The prefab the item drops as; set when the item comes to be, not copied with its object.
        [NonSerialized] public GameObject m_dropPrefab;

        [NonSerialized] public bool m_equipped;

        // A copy of this item (its kind, m_shared, stays the one they have in common).
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon
            || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.Bow;

        public bool IsEquipable() => IsWeapon() || m_shared.m_itemType == ItemType.Shield
            || m_shared.m_itemType == ItemType.Helmet || m_shared.m_itemType == ItemType.Chest
            || m_shared.m_itemType == ItemType.Legs || m_shared.m_itemType == ItemType.Trinket;

        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
    }

    // The items lying in the world now.
    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        // An object copy of an item gets its own item; the prefab is found by the object's name.
        m_itemData.m_customData ??= new Dictionary<string, string>();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        s_instances.Add(this);
    }

    private void OnDestroy() => s_instances.Remove(this);

    // A building piece that is also an item (the game has a few); never a loose item.
    public bool IsPiece() => GetComponent<Piece>() != null;

    public string GetHoverName() => Localization.instance.Localize(m_itemData.m_shared.m_name);

    // Drops an amount of the item at a place: a new object of its prefab carrying a copy of it.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    // A newly made item (from a station, a spawn): it takes the world's level. (The game also notes whether a cheat
    // made it; nothing here reads that.)
    public static void OnCreateNew(ItemDrop item, bool cheated)
    {
        item.m_itemData.m_worldLevel = Game.m_worldLevel;
    }
}
