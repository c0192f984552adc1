/*
 * Finds another mod's feeding trough by reflection and holds what was found, so other code can
 * read the trough's food set, network view, piled item and amount without a compile-time
 * reference. Find has to succeed before View, Item or Amount are called, because they use the
 * stored fields and methods with no null check of their own. Find stores nothing until every
 * required member has passed its check. The extras PileMaterial, AddFeed and Refresh may still be
 * null after a success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Tuneups
{
    // The shared state and helpers for the Valharvest feeding trough: its
    // type, fields and methods, found by reflection, and lookups of prefabs
    // and names. Whatever is found here has to be of the exact types and
    // shapes expected, or nothing is used.
    internal static class ValharvestTrough
    {
        internal const string Guid = "com.modauthor.Valharvest";
        internal const string Section = "11 - Valharvest troughs";

        // Keys and RPC name used on the trough's piled food.
        internal const string ItemKey = "vh_fill_item";
        internal const string AmountKey = "vh_fill_amount";
        internal const string RefreshRpc = "VH_RefreshTrough";

        internal static Type TroughType;
        internal static FieldInfo FeedItemsField;
        internal static FieldInfo NviewField;
        internal static MethodInfo Collect, UseItem, Interact, Hover, Awake, GetItem, GetAmount, TryConsume, Refresh,
            PileMaterial, AddFeed;

        // The trough's Capacity constant, when it has one; 20 otherwise.
        internal static int Capacity = 20;

        private static bool s_found;

        internal static bool Find(out string why)
        {
            why = null;
            // Once a search has succeeded, later calls return at once. A failed search leaves
            // s_found false, so it is repeated on every call.
            if (s_found) return true;

            Type type = OtherMods.Find(Guid, "Valharvest", "Valharvest.Scripts.FeedingTrough");
            if (type == null)
            {
                why = "Valharvest isn't installed (or has no feeding trough)";
                return false;
            }
            // Each method lookup names its exact parameter types, so an overload with another
            // signature is not matched and counts as missing.
            FieldInfo feed = AccessTools.DeclaredField(type, "FeedItems");
            FieldInfo nview = AccessTools.DeclaredField(type, "_nview");
            MethodInfo collect = AccessTools.DeclaredMethod(type, "CollectFeedItems", Type.EmptyTypes);
            MethodInfo use = AccessTools.DeclaredMethod(type, "UseItem", new[] {typeof(Humanoid), typeof(ItemDrop.ItemData)});
            MethodInfo interact = AccessTools.DeclaredMethod(type, "Interact",
                new[] {typeof(Humanoid), typeof(bool), typeof(bool)});
            MethodInfo hover = AccessTools.DeclaredMethod(type, "GetHoverText", Type.EmptyTypes);
            MethodInfo awake = AccessTools.DeclaredMethod(type, "Awake", Type.EmptyTypes);
            MethodInfo getItem = AccessTools.DeclaredMethod(type, "GetFeedItem", Type.EmptyTypes);
            MethodInfo getAmount = AccessTools.DeclaredMethod(type, "GetFeedAmount", Type.EmptyTypes);
            MethodInfo tryConsume = AccessTools.DeclaredMethod(type, "TryConsume", new[] {typeof(int)});
            // Every required member is checked for static-ness and type before any is stored. A
            // mismatch therefore leaves all the public fields as they were.
            if (!typeof(MonoBehaviour).IsAssignableFrom(type) || feed == null || !feed.IsStatic ||
                feed.FieldType != typeof(HashSet<string>) || nview == null || nview.IsStatic ||
                nview.FieldType != typeof(ZNetView) || collect == null || !collect.IsStatic ||
                use == null || use.ReturnType != typeof(bool) || interact == null || interact.ReturnType != typeof(bool) ||
                hover == null || hover.ReturnType != typeof(string) || awake == null ||
                getItem == null || getItem.ReturnType != typeof(string) ||
                getAmount == null || getAmount.ReturnType != typeof(int) ||
                tryConsume == null || tryConsume.ReturnType != typeof(bool))
            {
                why = "Valharvest's feeding trough isn't the one this was made for";
                return false;
            }
            TroughType = type;
            FeedItemsField = feed;
            NviewField = nview;
            Collect = collect;
            UseItem = use;
            Interact = interact;
            Hover = hover;
            Awake = awake;
            GetItem = getItem;
            GetAmount = getAmount;
            TryConsume = tryConsume;
            // Refresh is not checked, so it can be null after a success.
            Refresh = AccessTools.DeclaredMethod(type, "RefreshVisual", Type.EmptyTypes);

            // FoodCrate's GetPileMaterial, used when it's there and static.
            Type crate = OtherMods.Find(Guid, "Valharvest", "Valharvest.Scripts.FoodCrate");
            PileMaterial = crate != null ? AccessTools.DeclaredMethod(crate, "GetPileMaterial",
                new[] {typeof(string), typeof(Material)}) : null;
            // FoodCrate's GetPileMaterial(string, Material) is kept only when it is static and
            // returns Material. Otherwise it is null and callers do without it.
            if (PileMaterial != null && (!PileMaterial.IsStatic || PileMaterial.ReturnType != typeof(Material)))
                PileMaterial = null;

            // The trough's own AddFeed, used when it's an instance method
            // returning bool.
            AddFeed = AccessTools.DeclaredMethod(type, "AddFeed", new[] {typeof(Humanoid), typeof(ItemDrop.ItemData)});
            if (AddFeed != null && (AddFeed.IsStatic || AddFeed.ReturnType != typeof(bool))) AddFeed = null;

            // The trough's Capacity constant; without a positive one, AddFeed
            // isn't used.
            try
            {
                FieldInfo cap = AccessTools.DeclaredField(type, "Capacity");
                // IsLiteral holds only for const fields. A readonly or instance Capacity gives
                // null, and so does a const of a type other than int; either counts as 0.
                object cv = cap != null && cap.IsLiteral ? cap.GetRawConstantValue() : null;
                int c = cv is int ? (int)cv : 0;
                // With no positive constant, Capacity keeps its default of 20 but AddFeed is
                // dropped. For example, a const Capacity of 12 sets 12 and keeps AddFeed.
                if (c > 0) Capacity = c;
                else AddFeed = null;
            }
            catch { AddFeed = null; }

            s_found = true;
            return true;
        }

        // The method's original instructions, or none if they can't be read.
        internal static List<CodeInstruction> Code(MethodInfo m)
        {
            try
            {
                // A failed read gives an empty list instead of throwing, so callers that scan the
                // instructions simply find nothing.
                return PatchProcessor.GetOriginalInstructions(m) ?? new List<CodeInstruction>();
            }
            catch { return new List<CodeInstruction>(); }
        }

        /// <summary>
        /// FeedItemsField is static, so GetValue takes null as its target. The result is null
        /// before Find succeeds.
        /// </summary>
        internal static HashSet<string> FeedItems =>
            FeedItemsField?.GetValue(null) as HashSet<string>;

        /// <summary>
        /// A null trough gives null. An object of another type makes GetValue throw, since the
        /// field belongs to the trough type.
        /// </summary>
        internal static ZNetView View(object trough) =>
            trough == null ? null : NviewField.GetValue(trough) as ZNetView;

        /// <summary>
        /// A null return from GetFeedItem reads as the empty string.
        /// </summary>
        internal static string Item(object trough) => GetItem.Invoke(trough, null) as string ?? "";

        /// <summary>
        /// This unboxes directly, which relies on Find having checked that GetFeedAmount returns
        /// int.
        /// </summary>
        internal static int Amount(object trough) => (int)GetAmount.Invoke(trough, null);

        internal static GameObject Prefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            // The item database is searched first. The scene's prefab table covers names that are
            // not items there.
            if (p == null && ZNetScene.instance != null) p = ZNetScene.instance.GetPrefab(name);
            return p;
        }

        internal static string SharedName(string prefab)
        {
            GameObject p = Prefab(prefab);
            ItemDrop item = p != null ? p.GetComponent<ItemDrop>() : null;
            // Falls back to the prefab name itself when there is no prefab, no ItemDrop or no
            // shared data.
            return item != null && item.m_itemData?.m_shared != null ? item.m_itemData.m_shared.m_name : prefab;
        }

        internal static string Where(Component c)
        {
            // Rounds to whole units in the invariant culture, so x 123.6 and z -4.2 give "(124,
            // -4)". A null component gives "(?)".
            return c == null ? "(?)" : "(" + c.transform.position.x.ToString("0", CultureInfo.InvariantCulture) + ", " +
                   c.transform.position.z.ToString("0", CultureInfo.InvariantCulture) + ")";
        }
    }
}
