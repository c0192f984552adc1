// Stands in for the ItemDataManager library that BlacksmithingExpanded carries in its assembly: data objects of a mod's
// own kept with an item, saved in the item's custom data (so they go with the item when it is copied, upgraded or
// saved) and loaded again from there when the item comes into an inventory.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace ItemDataManager
{
    public abstract class ItemData
    {
        public ItemDrop.ItemData Item { get; internal set; }

        internal string m_key = "";

        // What is saved with the item for this data object.
        public string Value
        {
            get => Item.m_customData.TryGetValue(ItemInfo.SaveKey(GetType(), m_key), out string v) ? v : "";
            set => Item.m_customData[ItemInfo.SaveKey(GetType(), m_key)] = value ?? "";
        }

        // Reads the object's values back from Value, as the item loads.
        public virtual void Load() { }
    }

    public class ItemInfo
    {
        private const string Prefix = "ItemDataManager|";

        internal ItemDrop.ItemData item;
        private readonly Dictionary<string, ItemData> m_data = new Dictionary<string, ItemData>();

        internal ItemInfo(ItemDrop.ItemData item) => this.item = item;

        internal static string SaveKey(Type type, string key) => Prefix + type.FullName + "|" + key;

        public T Get<T>(string key = "") where T : ItemData =>
            m_data.TryGetValue(SaveKey(typeof(T), key), out ItemData data) ? (T)data : null;

        public T Add<T>(string key = "") where T : ItemData, new()
        {
            T data = new T { Item = item, m_key = key ?? "" };
            m_data[SaveKey(typeof(T), data.m_key)] = data;
            data.Value = data.Value;
            return data;
        }

        // The data objects saved in the item's custom data come alive again.
        internal void LoadSaved()
        {
            foreach (KeyValuePair<string, string> pair in new List<KeyValuePair<string, string>>(item.m_customData))
            {
                if (!pair.Key.StartsWith(Prefix, StringComparison.Ordinal) || m_data.ContainsKey(pair.Key)) continue;
                string[] parts = pair.Key.Substring(Prefix.Length).Split('|');
                Type type = typeof(ItemInfo).Assembly.GetType(parts[0]);
                if (type == null || !typeof(ItemData).IsAssignableFrom(type)) continue;
                var data = (ItemData)Activator.CreateInstance(type);
                data.Item = item;
                data.m_key = parts.Length > 1 ? parts[1] : "";
                m_data[pair.Key] = data;
                data.Load();
            }
        }
    }

    public static class ItemExtensions
    {
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, ItemInfo> s_infos =
            new ConditionalWeakTable<ItemDrop.ItemData, ItemInfo>();

        public static ItemInfo Data(this ItemDrop.ItemData item)
        {
            if (item == null) return null;
            if (s_infos.TryGetValue(item, out ItemInfo info)) return info;
            info = new ItemInfo(item);
            s_infos.Add(item, info);
            info.LoadSaved();
            return info;
        }

        // An item that comes into an inventory (loaded with a chest or a character, picked up, made) is loaded.
        internal static void Hook(Harmony harmony)
        {
            var loaded = new HarmonyMethod(AccessTools.Method(typeof(ItemExtensions), nameof(AfterAdd)));
            harmony.Patch(AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) }), postfix: loaded);
            harmony.Patch(AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) }),
                postfix: loaded);
        }

        private static void AfterAdd(ItemDrop.ItemData item) => Data(item);
    }
}
