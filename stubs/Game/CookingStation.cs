// Stands in for the game's class CookingStation: a cooking spot, oven or the Frost Foundry, whose slots turn a raw
// item into a done one after its cooking time; E takes a done item out (pushed off towards you) or puts the first
// item from your inventory it can cook into a free slot. An oven takes its food through a hatch (a Switch).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CookingStation : MonoBehaviour
{
    public enum Status
    {
        NotDone,
        Done
    }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "";
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Switch m_addFoodSwitch;
    public Transform m_spawnPoint;
    public float m_spawnForce = 5f;
    public EffectList m_pickEffector = new EffectList();
    public bool m_canGiveBonusYield;

    private ZNetView m_nview;

    // Each slot's item (prefab name, "" when empty), time on the fire, status and whether a cheat put it there.
    private string[] m_slotItem;
    private float[] m_slotTime;
    private Status[] m_slotStatus;
    private bool[] m_slotCheated;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        int n = m_slots.Length;
        m_slotItem = new string[n];
        m_slotTime = new float[n];
        m_slotStatus = new Status[n];
        m_slotCheated = new bool[n];
        for (int i = 0; i < n; i++) m_slotItem[i] = "";
        if (m_addFoodSwitch != null) m_addFoodSwitch.m_onUse = OnAddFoodSwitch;
        if (m_nview == null) return;
        m_nview.Register<Vector3, int>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
        m_nview.Register<int, string>("RPC_SetSlotVisual", RPC_SetSlotVisual);
    }

    // The station's game cooks: raw items become done once their cooking time has passed.
    private void Update()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float time, out Status status, out bool cheated);
            if (item.Length == 0 || status == Status.Done) continue;
            ItemConversion conversion = GetItemConversion(item);
            if (conversion == null) continue;
            time += Time.deltaTime;
            if (time < conversion.m_cookTime || conversion.m_to == null)
            {
                SetSlot(i, item, time, status, cheated);
                continue;
            }
            string done = Utils.GetPrefabName(conversion.m_to.gameObject);
            SetSlot(i, done, 0f, Status.Done, cheated);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, done);
        }
    }

    private void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool cheated)
    {
        itemName = m_slotItem[slot];
        cookedTime = m_slotTime[slot];
        status = m_slotStatus[slot];
        cheated = m_slotCheated[slot];
    }

    private void SetSlot(int slot, string itemName, float cookedTime, Status status, bool cheated)
    {
        m_slotItem[slot] = itemName ?? "";
        m_slotTime[slot] = cookedTime;
        m_slotStatus[slot] = status;
        m_slotCheated[slot] = cheated;
    }

    // The conversion a raw item (prefab name) goes through here, or null when the station doesn't cook it.
    private ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion conversion in m_conversion)
            if (conversion != null && conversion.m_from != null && Utils.GetPrefabName(conversion.m_from.gameObject) == itemName)
                return conversion;
        return null;
    }

    private bool IsItemDone(string itemName)
    {
        foreach (ItemConversion conversion in m_conversion)
            if (conversion != null && conversion.m_to != null && Utils.GetPrefabName(conversion.m_to.gameObject) == itemName)
                return true;
        return false;
    }

    private bool HaveDoneItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (m_slotItem[i].Length > 0 && IsItemDone(m_slotItem[i])) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        return OnInteract(user);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_name;
        foreach (string item in m_slotItem)
            if (item.Length > 0) text += "\n" + item;
        return Localization.instance.Localize(text);
    }

    // A done item comes out first (with a bonus one at a station that can give it); else food goes on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnInteract(Humanoid user)
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        if (HaveDoneItem())
        {
            int amount = 1 + (m_canGiveBonusYield && InventoryGui.instance != null ? InventoryGui.instance.m_craftBonusAmount : 0);
            m_nview.InvokeRPC("RPC_RemoveDoneItem", user.transform.position, amount);
            return true;
        }
        return m_addFoodSwitch == null && AddFood(user);
    }

    private bool OnAddFoodSwitch(Switch caller, Humanoid user, ItemDrop.ItemData item) => AddFood(user);

    // One of the first item in the user's inventory the station cooks, into the first free slot.
    private bool AddFood(Humanoid user)
    {
        int free = Array.IndexOf(m_slotItem, "");
        Inventory inventory = user.GetInventory();
        if (free < 0 || inventory == null) return false;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            string name = item.m_dropPrefab != null ? Utils.GetPrefabName(item.m_dropPrefab) : "";
            if (GetItemConversion(name) == null) continue;
            if (--item.m_stack <= 0) inventory.RemoveItem(item);
            SetSlot(free, name, 0f, Status.NotDone, false);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", free, name);
            return true;
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        if (!m_nview.IsOwner()) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out _, out bool cheated);
            if (item.Length == 0 || !IsItemDone(item)) continue;
            SpawnItem(item, amount, userPoint, cheated);
            SetSlot(i, "", 0f, Status.NotDone, false);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, "");
            return;
        }
    }

    // The done item, as many as given, pushed off the station towards the user.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnItem(string name, int amount, Vector3 userPoint, bool cheated)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null) return;
        Vector3 pos = m_spawnPoint != null ? m_spawnPoint.position : transform.position;
        Vector3 dir = userPoint - pos;
        dir.y = 0f;
        dir = dir.sqrMagnitude > 0.000001f ? dir.normalized : transform.forward;
        for (int i = 0; i < amount; i++)
        {
            GameObject go = Instantiate(prefab, pos, Quaternion.identity);
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop != null) ItemDrop.OnCreateNew(drop, cheated);
            Rigidbody body = go.GetComponent<Rigidbody>();
            if (body != null) body.linearVelocity = dir * m_spawnForce;
        }
        m_pickEffector.Create(pos, Quaternion.identity);
    }

    // What a slot shows: an object named after its item under the slot, none when empty.
    private void RPC_SetSlotVisual(long sender, int slot, string item)
    {
        Transform at = m_slots[slot];
        if (at == null) return;
        List<GameObject> shown = new List<GameObject>();
        foreach (Transform child in at) shown.Add(child.gameObject);
        foreach (GameObject go in shown) Destroy(go);
        if (item.Length > 0) new GameObject(item).transform.SetParent(at, false);
    }
}
