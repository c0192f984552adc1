// Stands in for the mod Valharvest (GUID com.modauthor.Valharvest): its plugin, which makes the feeding trough's list
// when a world loads; the feeding trough, which holds up to 20 of one food on its network data (vh_fill_item,
// vh_fill_amount), takes only food on that list, feeds tame animals near it and shows the food as a pile; and the food
// crate's pile looks.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Valharvest
{
    [BepInPlugin("com.modauthor.Valharvest", "Valharvest", "3.4.4")]
    public class ValharvestPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            // The trough's list is made when a world loads.
            new Harmony("com.modauthor.Valharvest").Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
                postfix: new HarmonyMethod(typeof(Scripts.FeedingTrough), nameof(Scripts.FeedingTrough.CollectFeedItems)));
        }
    }
}

namespace Valharvest.Scripts
{
    public class FeedingTrough : MonoBehaviour, Interactable
    {
        public const int Capacity = 20;

        // What the trough takes: the prefab names of what tame animals eat.
        public static HashSet<string> FeedItems = new HashSet<string>();

        public float m_feedRange = 10f;
        public float m_feedInterval = 10f;
        public MeshRenderer m_pile;
        public Material m_pileBase = new Material(null) { name = "vh_pile" };

        private ZNetView _nview;
        private float m_nextFeed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CollectFeedItems()
        {
            FeedItems.Clear();
            if (ZNetScene.instance == null) return;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                MonsterAI ai = prefab != null && prefab.GetComponent<Tameable>() != null ? prefab.GetComponent<MonsterAI>() : null;
                if (ai == null) continue;
                foreach (ItemDrop food in ai.m_consumeItems)
                    if (food != null) FeedItems.Add(Utils.GetPrefabName(food.gameObject));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            if (m_pile == null)
            {
                m_pile = new GameObject("Pile", typeof(MeshRenderer)).GetComponent<MeshRenderer>();
                m_pile.transform.SetParent(transform, false);
            }
            if (_nview == null || !_nview.IsValid()) return;
            _nview.Register("VH_RefreshTrough", sender => RefreshVisual());
            RefreshVisual();
        }

        // The game that runs the trough feeds one of its food to a tame animal near it that eats it, now and then.
        private void Update()
        {
            if (_nview == null || !_nview.IsOwner() || Time.time < m_nextFeed) return;
            m_nextFeed = Time.time + m_feedInterval;
            string food = GetFeedItem();
            if (GetFeedAmount() <= 0) return;
            foreach (BaseAI ai in BaseAI.GetAllInstances())
            {
                Character c = ai != null ? ai.GetComponent<Character>() : null;
                if (c == null || !c.IsTamed() || !(ai is MonsterAI m) || Vector3.Distance(c.transform.position, transform.position) > m_feedRange) continue;
                if (m.m_consumeItems.Exists(i => i != null && Utils.GetPrefabName(i.gameObject) == food) && TryConsume(1)) return;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null) return false;
            if (!FeedItems.Contains(Utils.GetPrefabName(item.m_dropPrefab))) return false;
            return AddFeed(user, item);
        }

        // Puts as much of the item in as fits; one kind of food at a time.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AddFeed(Humanoid user, ItemDrop.ItemData item)
        {
            if (_nview == null || !_nview.IsValid()) return false;
            string name = Utils.GetPrefabName(item.m_dropPrefab);
            string held = GetFeedItem();
            int amount = GetFeedAmount();
            Player player = user as Player;
            if (amount > 0 && held != name)
            {
                player?.Message(MessageHud.MessageType.Center, "$vh_trough_other_feed");
                return true;
            }
            if (amount >= Capacity)
            {
                player?.Message(MessageHud.MessageType.Center, "$vh_trough_full");
                return true;
            }
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            int put = Math.Min(item.m_stack, Capacity - amount);
            item.m_stack -= put;
            if (item.m_stack <= 0) user.GetInventory().RemoveItem(item);
            ZDO zdo = _nview.GetZDO();
            zdo.Set("vh_fill_item", name);
            zdo.Set("vh_fill_amount", amount + put);
            _nview.InvokeRPC(ZNetView.Everybody, "VH_RefreshTrough");
            return true;
        }

        // E on the trough, with Shift or without, says what it holds.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;
            (user as Player)?.Message(MessageHud.MessageType.Center, GetHoverText());
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetHoverText()
        {
            int amount = GetFeedAmount();
            return "Feeding trough (" + (amount > 0 ? amount + " " + GetFeedItem() : "empty") + ")";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetFeedItem()
        {
            return _nview != null && _nview.IsValid() ? _nview.GetZDO().GetString("vh_fill_item", "") : "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetFeedAmount()
        {
            return _nview != null && _nview.IsValid() ? _nview.GetZDO().GetInt("vh_fill_amount", 0) : 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryConsume(int amount)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return false;
            int have = GetFeedAmount();
            if (amount <= 0 || have < amount) return false;
            ZDO zdo = _nview.GetZDO();
            zdo.Set("vh_fill_amount", have - amount);
            if (have == amount) zdo.Set("vh_fill_item", "");
            _nview.InvokeRPC(ZNetView.Everybody, "VH_RefreshTrough");
            return true;
        }

        // The pile shows the food held, in its own look; none when empty or when there is no pile for it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshVisual()
        {
            Material look = GetFeedAmount() > 0 ? FoodCrate.GetPileMaterial(GetFeedItem(), m_pileBase) : null;
            m_pile.sharedMaterial = look;
            m_pile.gameObject.SetActive(look != null);
        }
    }

    public static class FoodCrate
    {
        private static readonly string[] Piles = { "CarrotSeeds", "Mushroom", "Raspberry", "FishRaw", "Sausages", "RawMeat", "Barley" };
        private static readonly Dictionary<string, Material> s_made = new Dictionary<string, Material>();

        // The pile look made from the base material for a food that has one, or null.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Material GetPileMaterial(string food, Material baseMaterial)
        {
            if (Array.IndexOf(Piles, food) < 0) return null;
            if (!s_made.TryGetValue(food, out Material made) || made == null)
                s_made[food] = made = new Material(baseMaterial != null ? baseMaterial.shader : null) { name = "vh_pile_" + food };
            return made;
        }
    }
}
