using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Tuneups.SeeCreatures;

namespace Tuneups
{
    // Lets your own pal stones show their creature on the inventory, container and hotbar slots (PalStoneNames): a stone with a
    // creature in it shows the creature's name on its icon: the name you gave it, or else the kind of creature (in your game's
    // language), and its stars after it (a named 2-star lox: "Bertha 2 ★"). One line, always in one place: just above the slot's
    // durability bar, made from the slot's own stack-count text (so the durability bar and the count are unchanged), shrinking
    // to fit when it is long. An empty stone shows nothing new. Only switches on with PortablePals 0.3.3's way of
    // keeping the creature in the stone (it does: on the stone's own item data, as "PP_Prefab", "PP_Name" and "PP_Lvl"), or
    // one exactly like it (checked when this switches on). PortablePals keeps the creature in the stone's own item, and this
    // only reads it. Off: the icons as before. Can be turned on and off while you play, each player their own.
    internal static class PalStoneNames
    {
        internal const string Section = "6 - PortablePals";
        internal const string Key = "Creature name on full stones";
        internal const string Description =
            "A pal stone with a creature in it shows the creature's name on its icon: the name you gave it, or else the kind " +
            "of creature (in your game's language), and its stars after it (a named 2-star lox: Bertha 2 and a star). Small text just above " +
            "the durability bar, made from the slot's own stack-count text, so the durability bar and the count stay as they " +
            "are: in your inventory, in chests and other containers, and on the hotbar (not in AzuExtendedPlayerInventory's " +
            "extra quick slots). An empty stone shows nothing new. PortablePals keeps the creature in the stone's own item data; " +
            "this only reads it. Only switches on with PortablePals 0.3.3's way of keeping the creature in the stone (or one exactly " +
            "like it). Off: the icons as before. Can be turned on and off while you play. Each player's own setting.";

        internal const string PrefabKey = "PP_Prefab";
        internal const string NameKey = "PP_Name";
        internal const string LevelKey = "PP_Lvl";

        internal static ConfigEntry<bool> Setting;
        internal static string State = "off: not set up yet";
        internal static int Read;
        internal static int Shown;

        private static Harmony s_harmony;
        private static readonly List<KeyValuePair<MethodBase, MethodInfo>> s_patched = new List<KeyValuePair<MethodBase, MethodInfo>>();
        private static bool s_hotbar;
        private static string s_star = "*";
        private static bool s_stopped;
        private static string s_noHotbar = "";

        private static AccessTools.FieldRef<object, GameObject> s_goOf;
        private static AccessTools.FieldRef<object, TMP_Text> s_amountOf;

        private static readonly Dictionary<ItemDrop.ItemData.SharedData, bool> s_isStone = new Dictionary<ItemDrop.ItemData.SharedData, bool>();
        private static readonly Dictionary<ItemDrop.ItemData, Cached> s_texts = new Dictionary<ItemDrop.ItemData, Cached>();
        internal static bool Active { get; private set; }

        internal static ConfigEntry<bool> Bind(ConfigFile config)
        {
            return Setting = config.Bind(Section, Key, true, Description);
        }

        private class Cached
        {
            public string Prefab, Own, Level, Text;
        }

        internal static string Status()
        {
            // After a self-stop Active stays true, so State, set by Failed, is what is reported.
            if (!Active || s_stopped) return State;
            return "on" + (s_hotbar ? "" : " (not on the hotbar: " + s_noHotbar + ")") + (Read > 0 ? " (" + Read + " stones read this session)" : "");
        }

        internal static void Apply(bool on)
        {
            try
            {
                if (on && !Active) TurnOn();
                else if (!on && Active) TurnOff("turned off in the settings");
                else if (!on) State = "off: turned off in the settings";
            }
            catch (Exception e)
            {
                TuneupsPlugin.Log?.LogWarning("Pal stone names: " + e.Message + "; stones show no names.");
                // TurnOff may itself throw halfway; that is swallowed so Apply never throws back
                // to the settings change.
                try { TurnOff("an error (" + e.Message + ")"); } catch { }
            }
        }

        internal static bool Find(out string why)
        {
            why = null;
            Type t = OtherMods.Find(PalStoneIconFix.Guid, "PortablePals", "PortablePals.CatchPal");
            if (t == null) { why = "PortablePals isn't installed"; return false; }
            MethodInfo save = AccessTools.DeclaredMethod(t, "SaveCreatureToItem", new[] { typeof(Character), typeof(ItemDrop.ItemData) });
            // An instance method with the same signature is rejected, since only the static form
            // was checked against.
            if (save == null || !save.IsStatic)
            {
                why = "PortablePals' way of keeping a creature in a stone isn't the one this was made for (no CatchPal.SaveCreatureToItem)";
                return false;
            }
            HashSet<string> keys = new HashSet<string>();
            // Only the string operands of the save method are checked: the three keys must appear
            // as literals in its IL, so keys built at run time would fail this check.
            foreach (Instruction i in IL.Read(save))
            {
                if (i.Operand is string s) keys.Add(s);
            }
            if (!keys.Contains(PrefabKey) || !keys.Contains(NameKey) || !keys.Contains(LevelKey))
            {
                why = "PortablePals doesn't keep the creature in the stone's item data as PP_Prefab, PP_Name and PP_Lvl any more";
                return false;
            }
            return true;
        }

        private static void TurnOn()
        {
            if (!Find(out string why))
            {
                State = "off: " + why;
                FileLog.Setup(TuneupsPlugin.Log, "Pal stone names not used: " + why + ".");
                return;
            }
            TryPatch(TuneupsPlugin.Harmony);
            s_errors = 0;
            s_stopped = false;
            Active = true;
            State = "on";
            FileLog.Setup(TuneupsPlugin.Log, "Pal stone names on: a full stone shows its creature's name (PortablePals keeps it in the stone's item data as "
                + PrefabKey + ", " + NameKey + " and " + LevelKey + ") in the inventory and containers" + (s_hotbar ? " and on the hotbar" : "; not on the hotbar (" + s_noHotbar + ")") + ".");
        }

        private static void TurnOff(string why)
        {
            Unpatch();
            Active = false;
            State = "off: " + why;
            // Labels are destroyed rather than hidden so that turning on again builds fresh copies
            // from the current slots.
            foreach (Label l in s_labels.Values)
            {
                if (l.Go != null) UnityEngine.Object.Destroy(l.Go);
            }
            s_labels.Clear();
            s_owners.Clear();
            s_texts.Clear();
            FileLog.Setup(TuneupsPlugin.Log, "Pal stone names off (" + why + "); stones show no names.");
        }

        internal static void TryPatch(Harmony h)
        {
            // Patches are applied once; a second turn-on while patches are recorded does nothing,
            // so Unpatch must clear s_patched before patching again.
            if (s_patched.Count > 0) return;
            s_harmony = h;
            MethodInfo grid = AccessTools.DeclaredMethod(typeof(InventoryGrid), "UpdateGui", new[] { typeof(Player), typeof(ItemDrop.ItemData) });
            if (grid == null) throw new Exception("the game's inventory grid isn't the one this was made for");
            Patch(h, grid, "AfterGridGui");

            s_hotbar = false;
            Type elem = AccessTools.Inner(typeof(HotkeyBar), "ElementData");
            MethodInfo update = AccessTools.DeclaredMethod(typeof(HotkeyBar), "UpdateIcons", new[] { typeof(Player) });
            FieldInfo goField = elem == null ? null : AccessTools.Field(elem, "m_go");
            FieldInfo amountField = elem == null ? null : AccessTools.Field(elem, "m_amount");
            if (update != null && goField != null && goField.FieldType == typeof(GameObject)
                && amountField != null && typeof(TMP_Text).IsAssignableFrom(amountField.FieldType))
            {
                s_goOf = AccessTools.FieldRefAccess<GameObject>(elem, "m_go");
                // When m_amount is a subclass of TMP_Text there is no count text to copy on the
                // hotbar; Make then returns null for those slots and only logs once.
                s_amountOf = amountField.FieldType == typeof(TMP_Text) ? AccessTools.FieldRefAccess<TMP_Text>(elem, "m_amount") : null;
                Patch(h, update, "AfterHotbar");
                s_hotbar = true;
            }
            else
            {
                s_noHotbar = "the game's hotbar isn't the one this was made for";
            }
        }

        private static void Patch(Harmony h, MethodBase original, String name)
        {
            MethodInfo m = AccessTools.Method(typeof(PalStoneNames), name);
            // Priority.Last runs this postfix after other postfixes on the same method, so the
            // slot text and layout they set are already in place when the label is drawn.
            h.Patch(original, postfix: new HarmonyMethod(m) { priority = Priority.Last });
            s_patched.Add(new KeyValuePair<MethodBase, MethodInfo>(original, m));
        }

        private static void Unpatch()
        {
            // Removed in reverse order of patching; a failing removal is logged and the rest are
            // still removed.
            for (int i = s_patched.Count - 1; i >= 0; i--)
            {
                try { s_harmony?.Unpatch(s_patched[i].Key, s_patched[i].Value); }
                catch (Exception e) { TuneupsPlugin.Log?.LogWarning("Pal stone names: removing a patch failed: " + e.Message); }
            }
            s_patched.Clear();
        }

        internal static bool IsStoneName(string name)
        {
            return name != null && name.StartsWith("$palstone", StringComparison.OrdinalIgnoreCase);
        }

        // The slot text for a stone, or null when it shows no name (not a stone, or empty).
        internal static string TextFor(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return null;
            if (!s_isStone.TryGetValue(item.m_shared, out bool stone))
            {
                stone = IsStoneName(item.m_shared.m_name);
                // Above 512 item kinds the whole cache is dropped rather than evicting one entry,
                // which only costs recomputing the prefix checks.
                if (s_isStone.Count > 512) s_isStone.Clear();
                s_isStone[item.m_shared] = stone;
            }
            if (!stone) return null;

            Dictionary<string, string> data = item.m_customData;
            if (data == null || !data.TryGetValue(PrefabKey, out string prefab) || string.IsNullOrEmpty(prefab)) return null;
            data.TryGetValue(NameKey, out string own);
            data.TryGetValue(LevelKey, out string level);

            // The cache hit compares references, not contents: a stone whose data strings are
            // replaced by equal new strings is composed again, and an item removed from play stays
            // a key until the cache is cleared.
            if (s_texts.TryGetValue(item, out Cached c) && ReferenceEquals(c.Prefab, prefab) && ReferenceEquals(c.Own, own) && ReferenceEquals(c.Level, level)) return c.Text;
            string text = Compose(prefab, own, level, CreatureName(prefab), s_star);
            if (s_texts.Count > 512) s_texts.Clear();
            s_texts[item] = new Cached { Prefab = prefab, Own = own, Level = level, Text = text };
            Read++;

            // Told for the first few distinct stones: what the stone holds and what its slot shows.
            string key = prefab + "|" + own + "|" + level;
            // s_told also stops a repeat line for the same prefab, name and level, so at most
            // eight distinct stones are logged per session.
            if (s_readLogs < 8 && s_told.Add(key))
            {
                s_readLogs++;
                TuneupsPlugin.Log?.LogInfo("Pal stone names: a stone holds " + prefab + (string.IsNullOrEmpty(own) ? "" : " named '" + own + "'")
                    + " at level " + (string.IsNullOrEmpty(level) ? "?" : level) + "; its slot shows '" + text + "'.");
            }
            return text;
        }

        // The text for a stone: the given name (its tags stripped), or else the creature's kind; plus its stars after it.
        internal static string Compose(string prefab, string own, string level, string kind, string star)
        {
            string name = StripTags(own ?? "").Trim();
            // An empty or whitespace-only given name, including one that was only tags, falls back
            // to the kind, and to the raw prefab when the kind is empty.
            if (name.Length == 0) name = string.IsNullOrEmpty(kind) ? prefab : kind;
            // The stored level counts from 1, so stars are level minus one: "3" gives "2★", "1"
            // gives no stars, and a missing or unparsable level gives no stars either.
            int stars = int.TryParse(level, NumberStyles.Integer, CultureInfo.InvariantCulture, out int l) ? l - 1 : 0;
            return stars > 0 ? name + " " + stars.ToString(CultureInfo.InvariantCulture) + star : name;
        }

        // A creature prefab's shown name in this game's language (the prefab's own name when the game doesn't know it; told for
        // the first few such prefabs).
        private static readonly Dictionary<string, string> s_creatureNames = new Dictionary<string, string>();
        private static readonly HashSet<string> s_told = new HashSet<string>();
        private static string CreatureName(string prefab)
        {
            if (s_creatureNames.TryGetValue(prefab, out string n)) return n;
            ZNetScene zns = ZNetScene.instance;
            // Without a scene there is no prefab to ask, so the prefab name is returned without
            // caching, letting a later call find the real name.
            if (zns == null) return prefab;   // not cached as a startup result
            GameObject go = zns.GetPrefab(prefab);
            Character c = go != null ? go.GetComponent<Character>() : null;
            if (c != null) n = StripTags(SeeCreatures.Shown(c.m_name)).Trim();
            // Both an unknown prefab and a prefab without a Character end up here; the prefab name
            // is cached so the lookup and the log happen once per prefab.
            if (string.IsNullOrEmpty(n))
            {
                n = prefab;
                // Only the first five unknown prefabs are logged; s_failLogs keeps counting after
                // that without logging.
                if (s_failLogs++ < 5) TuneupsPlugin.Log?.LogInfo("Pal stone names: a stone holds '" + prefab + "', "
                    + (go == null ? "which this game doesn't know" : "which isn't a creature this game knows") + "; its slot shows that name.");
            }
            s_creatureNames[prefab] = n;
            return n;
        }
        private static int s_readLogs, s_failLogs;

        // ---- The inventory grid: the slots of your inventory, chests and every other container --------------------------------

        internal static void AfterGridGui(InventoryGrid __instance, Inventory ___m_inventory,
            List<InventoryElement> ___m_elements, int ___m_width)
        {
            if (!Active || s_stopped || __instance == null) return;
            try
            {
                Owner o = OwnerOf(__instance);
                // Each pass bumps the owner's stamp; labels stamped by Show in this pass stay, all
                // others are hidden by Sweep.
                o.Stamp++;
                if (___m_inventory != null && ___m_elements != null && ___m_width > 0)
                {
                    foreach (ItemDrop.ItemData item in ___m_inventory.GetAllItems())
                    {
                        string text = TextFor(item);
                        if (text == null) continue;
                        // An item whose grid position falls outside this grid's width or element
                        // list gets no label rather than landing on a wrong slot.
                        int i = GridSlot(item.m_gridPos.x, item.m_gridPos.y, ___m_width, ___m_elements.Count);
                        if (i < 0) continue;
                        InventoryElement e = ___m_elements[i];
                        if (e == null) continue;
                        Show(o, e.transform, e.m_amount, text);
                    }
                }
                Sweep(o);
            }
            catch (Exception e) { Failed(e); }
        }

        // ---- The hotbar: the same element row your icons use ------------------------------------------------------------------

        internal static void AfterHotbar(HotkeyBar __instance, List<ItemDrop.ItemData> ___m_items, object ___m_elements)
        {
            if (!Active || s_stopped || s_goOf == null || __instance == null) return;
            try
            {
                Owner o = OwnerOf(__instance);
                o.Stamp++;
                if (___m_items != null && ___m_elements is IList row)
                {
                    foreach (ItemDrop.ItemData item in ___m_items)
                    {
                        string text = TextFor(item);
                        if (text == null) continue;
                        // Only row 0 maps to the hotbar; items placed elsewhere are skipped.
                        int i = HotbarSlot(item.m_gridPos.x, item.m_gridPos.y, row.Count);
                        if (i < 0) continue;
                        object e = row[i];
                        if (e == null) continue;
                        GameObject go = s_goOf(e);
                        if (go == null) continue;
                        Show(o, go.transform, s_amountOf?.Invoke(e), text);
                    }
                }
                Sweep(o);
            }
            catch (Exception e) { Failed(e); }
        }

        // ---- Where a stone shows -----------------------------------------------------------------------------------------------

        // A grid slot's index in the grid's element list: m_gridPos.x + m_gridPos.y * width from the top-left.
        internal static int GridSlot(int x, int y, int width, int count)
        {
            if (x < 0 || y < 0 || width <= 0 || x >= width) return -1;
            int i = y * width + x;
            return i < count ? i : -1;
        }

        // A hotbar slot's index in the hotbar's element row: the bar is one row of slots, m_gridPos.x along it.
        internal static int HotbarSlot(int x, int y, int count)
        {
            // A negative x or one past the row's element count is out of the bar.
            if (y != 0 || x < 0 || x >= count) return -1;
            return x;
        }

        // ---- One label per slot: a copy of the slot's own stack-count text ------------------------------------------------------

        private class Label
        {
            public GameObject Go;
            public TMP_Text Text;
            public string Shown;
            public int Stamp;
        }

        private class Owner
        {
            public int Stamp;
            public readonly List<Label> Labels = new List<Label>();
        }

        private static readonly Dictionary<Transform, Label> s_labels = new Dictionary<Transform, Label>();
        private static readonly Dictionary<object, Owner> s_owners = new Dictionary<object, Owner>();

        private static Owner OwnerOf(object owner)
        {
            if (!s_owners.TryGetValue(owner, out Owner o))
            {
                // Pruning drops only owners whose Unity object is destroyed; live owners stay, so
                // the dictionary may keep growing past 32.
                if (s_owners.Count > 32) Prune();
                s_owners[owner] = o = new Owner();
            }
            return o;
        }

        private static void Show(Owner o, Transform slot, TMP_Text amount, string text)
        {
            if (slot == null) return;
            // A label whose object was destroyed with its slot is made again in place of the dead
            // one; the dead entry stays in the owner's list until Sweep removes it.
            if (!s_labels.TryGetValue(slot, out Label l) || l.Go == null)
            {
                l = Make(slot, amount);
                if (l == null) return;   // the game's own text isn't there to copy
                // Pruning here removes only labels whose slot or object is gone, before the new
                // one is stored.
                if (s_labels.Count > 256) Prune();
                s_labels[slot] = l;
                o.Labels.Add(l);
            }
            l.Stamp = o.Stamp;
            if (!l.Go.activeSelf) l.Go.SetActive(true);
            // Text is set only on change, keeping TextMeshPro from re-laying-out every frame;
            // Shown counts actual changes.
            if (l.Shown != text)
            {
                l.Text.text = text;
                l.Shown = text;
                Shown++;
            }
        }

        // The slots a row no longer uses were not drawn this pass (the stone came out, or the row changed): hide their names.
        private static void Sweep(Owner o)
        {
            for (int i = o.Labels.Count - 1; i >= 0; i--)
            {
                Label l = o.Labels[i];
                // Labels destroyed along with their slot are dropped from the owner here.
                if (l.Go == null) { o.Labels.RemoveAt(i); continue; }
                if (l.Stamp != o.Stamp && l.Go.activeSelf) l.Go.SetActive(false);
            }
        }

        // Copies the slot's own stack-count text so the name looks and sits like the game's own text (about the same size as
        // the count).
        private static bool s_madeTold, s_noTemplateTold, s_starChecked;
        private static Label Make(Transform slot, TMP_Text amount)
        {
            if (amount == null)
            {
                if (!s_noTemplateTold) { s_noTemplateTold = true; TuneupsPlugin.Log?.LogInfo("Pal stone names: a slot without the game's stack-count text; no name there."); }
                return null;
            }
            // Instantiating under the slot with worldPositionStays false keeps the copy's local
            // layout, which the anchors below then replace.
            GameObject go = UnityEngine.Object.Instantiate(amount.gameObject, slot, false);
            go.name = "sylero_tuneups_palstone_name";
            TMP_Text t = go.GetComponent<TMP_Text>();
            if (t == null) { UnityEngine.Object.Destroy(go); return null; }
            if (go.transform is RectTransform rtrans)
            {
                // The label spans the slot's width and 17%–43% of its height, with 2 units of
                // padding each side.
                rtrans.anchorMin = new Vector2(0f, 0.17f);   // just above the durability bar (which fills the lower 15% of the slot)
                rtrans.anchorMax = new Vector2(1f, 0.43f);
                rtrans.pivot = new Vector2(0.5f, 0.5f);
                rtrans.offsetMin = new Vector2(2f, 0f);
                rtrans.offsetMax = new Vector2(-2f, 0f);
                rtrans.localScale = Vector3.one;
                rtrans.localRotation = Quaternion.identity;
            }
            // About the size of the stack count (14 when it has none set): one line, shrinking down to about half that size to
            // fit, and ending in an ellipsis when it still doesn't.
            float size = amount.fontSize > 1f ? amount.fontSize : 14f;
            // With a count size of 20 the label starts at 16 and shrinks down to 9 before the
            // ellipsis.
            t.fontSize = size * 0.8f;
            t.enableAutoSizing = true;
            t.fontSizeMax = size * 0.8f;
            t.fontSizeMin = size * 0.45f;
            t.alignment = TextAlignmentOptions.Center;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
            // Rich text is off so tags in a given name show as text rather than styling the label.
            t.richText = false;
            // The label must not catch clicks meant for the slot under it.
            t.raycastTarget = false;
            Color c = amount.color;
            t.color = new Color(c.r, c.g, c.b, 1f);   // not see-through when the slot is
            t.text = "";
            t.enabled = true;
            go.SetActive(true);
            if (!s_starChecked)
            {
                s_starChecked = true;
                bool starOk = false;
                try { starOk = t.font != null && t.font.HasCharacter('★', true, false); } catch { }
                // Cached texts were made with "*" before the font was known; clearing them makes
                // every stone compose again with the real star.
                if (starOk) { s_star = "★"; s_texts.Clear(); }
            }
            if (!s_madeTold)
            {
                s_madeTold = true;
                TuneupsPlugin.Log?.LogInfo("Pal stone names: names drawn with a copy of the slot's stack-count text (" + (t.font != null ? t.font.name : "no font")
                    + ", size " + t.fontSizeMin.ToString("0.#", CultureInfo.InvariantCulture) + " to " + t.fontSizeMax.ToString("0.#", CultureInfo.InvariantCulture) + "; stars shown as " + s_star + ").");
            }
            return new Label { Go = go, Text = t, Shown = "" };
        }

        private static void Prune()
        {
            List<Transform> gone = new List<Transform>();
            foreach (KeyValuePair<Transform, Label> p in s_labels)
            {
                if (p.Key == null || p.Value.Go == null) gone.Add(p.Key);
            }
            foreach (Transform t in gone) s_labels.Remove(t);
            List<object> goneOwners = new List<object>();
            foreach (KeyValuePair<object, Owner> p in s_owners)
            {
                if (p.Key is UnityEngine.Object u && u == null) goneOwners.Add(p.Key);
            }
            foreach (object k in goneOwners) s_owners.Remove(k);
        }

        private static int s_errors;
        private static void Failed(Exception e)
        {
            // The first four errors are only logged; the fifth stops the feature until restart,
            // and later errors are ignored without logging.
            if (++s_errors < 5)
            {
                TuneupsPlugin.Log?.LogWarning("Pal stone names: " + e.Message);
                return;
            }
            if (!s_stopped)
            {
                s_stopped = true;
                State = "off: it stopped itself after errors (" + e.Message + ")";
                TuneupsPlugin.Log?.LogWarning("Pal stone names stopped after errors: " + e.Message + ". Stones show no names until you restart.");
                // Labels are hidden, not destroyed, and patches stay in place; the postfixes
                // return at once while s_stopped is set.
                foreach (Label l in s_labels.Values) { if (l.Go != null) l.Go.SetActive(false); }
            }
        }
    }
}
