/*
 * Adds prefixes to Valharvest's trough methods so that when the local player's item is turned
 * away, a small top-left message gives the cause and the log records it. Apply patches once, after
 * TroughAllFood.Find succeeds; later calls only switch Active. The AddFeed prefix is patched only
 * if AddFeedAsMadeFor finds the expected strings and getter calls in that method's IL.
 * BeforeUseItem handles items that aren't on the feed list and always lets the original run.
 * BeforeAddFeed uses Refusal to decide whether the held food or the amount blocks the item, and if
 * so skips the original. Both go through Tell, which shares the repeat-suppression and
 * once-per-reason logging state across all troughs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Tuneups
{
    // When a Valharvest feeding trough doesn't take food, the local player gets a small message in the top left corner (Character.Message)
    // saying why: the trough holds another kind of food, it's full, or nothing eats the item.
    // Prefixes on Valharvest's UseItem (item not taken at all) and AddFeed (other food in it or full) for its trough.
    // Off: Valharvest's own messages, as before.
    internal static class TroughWhy
    {
        internal const string Key = "Say why a trough refuses food";
        internal const string Description =
            "When a Valharvest feeding trough doesn't take food you put in, a small message in the top left corner says why: it holds another kind of food (it holds one kind at a time; take that out first with Shift+E, see Take food out of troughs), it's full (it holds 20), or nothing eats that item (no creature eats it and you can't eat it yourself; with Troughs take all food off: it isn't on Valharvest's own list of what tame animals eat). For the first two this replaces Valharvest's own big text in the middle of the screen. For the last, the game then does what it does without this: you eat the item if you can, or it says the item can't be used there. The log names the item and the reason (each item and reason once per game). Only switches on with Valharvest's trough as this was made for (Valharvest 3.4.4, or code exactly like it). Off: Valharvest's own messages, as before. Can be turned on and off while you play. Each player's own setting.";

        /// <summary>
        /// Caps the distinct refusal log lines. The 31st distinct item and reason writes one notice
        /// instead, and any after that write nothing.
        /// </summary>
        internal const int MostLogs = 30;

        internal static ConfigEntry<bool> Setting;
        /// <summary>
        /// Counts every Tell call, including messages suppressed as repeats; Status reports it.
        /// </summary>
        internal static int Told;

        /// <summary>
        /// Set only once the patches are in, so later Apply calls just switch Active. If Find
        /// fails, it stays false and the next Apply tries again.
        /// </summary>
        private static bool s_patched;
        /// <summary>
        /// True only when the AddFeed prefix was actually patched; false if the IL check or the
        /// patch itself failed.
        /// </summary>
        private static bool s_addFeed;
        /// <summary>
        /// Keys are "prefab|kind", so one item can be logged once for each different reason.
        /// </summary>
        private static readonly HashSet<string> s_logged = new HashSet<string>();
        private static int s_logs;
        private static int s_errors;
        /// <summary>
        /// Counts equippable items used on a trough; only the first 3 are logged.
        /// </summary>
        private static int s_gearLogs;
        // The same text within two seconds is shown once only.
        private static string s_lastText = "";
        /// <summary>
        /// Starting at -100 means the first message always passes the two-second check in Tell.
        /// </summary>
        private static float s_lastAt = -100f;

        internal static bool Active { get; private set; }
        /// <summary>
        /// Returned by Status whenever Active is false, so it always holds the reason the feature
        /// is off.
        /// </summary>
        internal static string State = "off: not set up yet";

        internal static ConfigEntry<bool> Bind(ConfigFile config)
        {
            Setting = config.Bind("11 - Valharvest troughs", Key, true, Description);
            return Setting;
        }

        internal static void Apply(bool on)
        {
            try
            {
                if (!s_patched)
                {
                    string reason;
                    // Nothing is patched unless Find succeeds; the ValharvestTrough members used
                    // below are relied on only after that.
                    if (!TroughAllFood.Find(out reason))
                    {
                        State = "off: " + reason;
                        FileLog.Setup(TuneupsPlugin.Log, "Say why a trough refuses food not used: " + reason + ".");
                        return;
                    }
                    var harmony = TuneupsPlugin.Harmony;
                    // Priority.Low makes Harmony run this prefix after other prefixes on UseItem
                    // that have a higher priority.
                    harmony.Patch(ValharvestTrough.UseItem,
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(TroughWhy), "BeforeUseItem")) { priority = Priority.Low });
                    s_addFeed = AddFeedAsMadeFor();
                    if (s_addFeed)
                    {
                        // If this patch throws, the UseItem prefix stays in place; only the
                        // other-food and full messages fall back to Valharvest's.
                        try { harmony.Patch(ValharvestTrough.AddFeed, prefix: new HarmonyMethod(AccessTools.Method(typeof(TroughWhy), "BeforeAddFeed"))); }
                        catch (Exception ex)
                        {
                            s_addFeed = false;
                            TuneupsPlugin.Log?.LogWarning("Say why a trough refuses food: " + ex.Message + "; a trough holding other food or full shows Valharvest's own message.");
                        }
                    }
                    else FileLog.Setup(TuneupsPlugin.Log, "Say why a trough refuses food: Valharvest's AddFeed isn't the one this was made for; a trough holding other food or full shows Valharvest's own message.");
                    // Set even when AddFeed wasn't patched, so the AddFeed check isn't repeated on
                    // later toggles.
                    s_patched = true;
                }
                Active = on;
                State = on ? "on" : "off: turned off in the settings";
                FileLog.Setup(TuneupsPlugin.Log, "Say why a trough refuses food " + (on ? "on: food a trough doesn't take gets a small message in the top left corner saying why" + (s_addFeed ? " (instead of Valharvest's big text for other food in it or full)." : " (other food in it or full: Valharvest's own message).") : "off: Valharvest's own messages."));
            }
            catch (Exception ex)
            {
                Active = false;
                State = "off: an error (" + ex.Message + ")";
                TuneupsPlugin.Log?.LogWarning("Say why a trough refuses food: " + ex.Message + "; troughs say what Valharvest says.");
            }
        }

        internal static string Status()
        {
            if (!Active) return State;
            // For example, with Told at 1 and AddFeed unpatched, this reads "on (told why 1 time
            // this session); other food in it or full: Valharvest's own message".
            return "on" + (Told > 0 ? " (told why " + Told + (Told == 1 ? " time" : " times") + " this session)" : "") + (s_addFeed ? "" : "; other food in it or full: Valharvest's own message");
        }

        // AddFeed is the one this was made for when it shows both refusal messages and reads the held item and amount.
        private static bool AddFeedAsMadeFor()
        {
            if (ValharvestTrough.AddFeed == null) return false;
            bool other = false, full = false, readsItem = false, readsAmount = false;
            // Walks the IL of AddFeed and looks for the two refusal string tokens and calls to the
            // item and amount getters.
            foreach (CodeInstruction ci in ValharvestTrough.Code(ValharvestTrough.AddFeed))
            {
                if (ci.opcode == OpCodes.Ldstr && ci.operand as string == "$vh_trough_other_feed") other = true;
                if (ci.opcode == OpCodes.Ldstr && ci.operand as string == "$vh_trough_full") full = true;
                if (ci.operand is MethodInfo m && m == ValharvestTrough.GetItem) readsItem = true;
                if (ci.operand is MethodInfo n && n == ValharvestTrough.GetAmount) readsAmount = true;
            }
            // All four must be present; missing any one leaves the AddFeed refusals to Valharvest.
            return other && full && readsItem && readsAmount;
        }

        // An item used on the trough that isn't on its feed list: says why. Gear the game equips gets no message.
        private static void BeforeUseItem(MonoBehaviour __instance, Humanoid __0, ItemDrop.ItemData __1)
        {
            // Returns void, so Valharvest's UseItem always runs afterwards; this prefix only adds
            // a message.
            if (!Active || __instance == null || __1 == null || __1.m_shared == null) return;
            try
            {
                Player player = __0 as Player;
                if (player == null || player != Player.m_localPlayer) return;
                // Gear is returned from early, so no trough message is shown for it.
                if (__1.IsEquipable())
                {
                    if (s_gearLogs++ < 3)
                        TuneupsPlugin.Log?.LogInfo("Say why a trough refuses food: " + Shown(__1) + " used while looking at a trough is gear the game equips; no message (the first 3 per game are logged).");
                    return;
                }
                ZNetView view = ValharvestTrough.View(__instance);
                // Without a valid network view, the trough isn't treated as live and no message is
                // shown.
                if (view == null || !view.IsValid()) return;
                if (__1.m_dropPrefab == null)
                {
                    Tell(player, __instance, "?", Shown(__1), "no prefab", "The trough can't tell what " + Shown(__1) + " is", "the item has no prefab (m_dropPrefab), so Valharvest can't tell what it is");
                    return;
                }
                HashSet<string> feed = ValharvestTrough.FeedItems;
                if (feed == null) return;
                // An empty feed list while a scene is loaded is filled by invoking the static
                // Collect. If it is still empty, the next check returns without a message rather
                // than call everything refused.
                if (feed.Count == 0 && ZNetScene.instance != null) ValharvestTrough.Collect.Invoke(null, null);
                string name = Utils.GetPrefabName(__1.m_dropPrefab);
                // Items on the list are left for Valharvest's AddFeed, where BeforeAddFeed may
                // still refuse them.
                if (feed.Count == 0 || feed.Contains(name)) return;
                if (TroughAllFood.Active)
                    Tell(player, __instance, name, Shown(__1), "not food", "The trough doesn't take " + Shown(__1) + ": no animal eats it and it isn't food", "no creature eats it (not the game's, not LetMeTameYou's tame list, none loaded now) and it isn't food a player can eat");
                else
                    Tell(player, __instance, name, Shown(__1), "not on the list", "The trough only takes what tame animals eat, and " + Shown(__1) + " isn't one of those", "it isn't on Valharvest's own list of what tame animals eat" + (TroughAllFood.Setting != null && !TroughAllFood.Setting.Value ? " (Troughs take all food is off)" : ""));
            }
            catch (Exception ex)
            {
                if (s_errors++ < 3) TuneupsPlugin.Log?.LogWarning("Say why a trough refuses food, using an item on it: " + ex.Message);
            }
        }

        private static bool BeforeAddFeed(MonoBehaviour __instance, Humanoid __0, ItemDrop.ItemData __1, ref bool __result)
        {
            // Returning true lets Valharvest's AddFeed run unchanged.
            if (!Active || !s_addFeed || __instance == null || __1 == null || __1.m_dropPrefab == null || __1.m_shared == null) return true;
            try
            {
                Player player = __0 as Player;
                if (player == null || player != Player.m_localPlayer) return true;
                string name = Utils.GetPrefabName(__1.m_dropPrefab);
                string held = ValharvestTrough.Item(__instance);
                int amount = ValharvestTrough.Amount(__instance);
                // Refusal decides from the trough's current contents whether this item can go in.
                string kind = Refusal(held, amount, name, ValharvestTrough.Capacity);
                if (kind == null) return true;
                // The held prefab name is turned into its display name through its shared name
                // token.
                string heldName = Localize(ValharvestTrough.SharedName(held));
                if (kind == "other kind")
                    Tell(player, __instance, name, Shown(__1), kind, "The trough holds " + heldName + "; " + (TroughTakeOut.Active ? "take it out first (" + Localize("$KEY_AltPlace + $KEY_Use") + ")" : "it takes more " + heldName + " only, until that's eaten"), "the trough holds " + amount + " x " + held + " (one kind at a time)");
                else
                    Tell(player, __instance, name, Shown(__1), kind, "The trough is full (" + amount + " " + heldName + ")", "the trough is full (" + amount + " x " + held + "; it holds " + ValharvestTrough.Capacity + ")");
                // Setting __result to true and returning false skips Valharvest's AddFeed, so its
                // big centre text isn't shown, and hands true back to the caller.
                __result = true;
                return false;
            }
            catch (Exception ex)
            {
                if (s_errors++ < 3) TuneupsPlugin.Log?.LogWarning("Say why a trough refuses food, putting food in: " + ex.Message);
                // On any error, Valharvest's AddFeed runs as if this prefix weren't there.
                return true;
            }
        }

        // The trough takes nothing when it holds other food ("other kind") or is full ("full"); otherwise null.
        internal static string Refusal(string held, int amount, string name, int capacity)
        {
            // An empty trough (amount 0) accepts any kind. For example, held "A" with 3 in it
            // refuses "B" as "other kind", while held "A" with 20 in it and capacity 20 refuses
            // "A" as "full".
            if (amount > 0 && held != name) return "other kind";
            // Checked after the kind, so a full trough of other food reports "other kind".
            if (amount >= capacity) return "full";
            return null;
        }

        // Shows the message in the top left corner and logs each item and reason once.
        private static void Tell(Player p, MonoBehaviour trough, string prefab, string shown, string kind, string text, string reason)
        {
            // Counted before the repeat check, so Told includes suppressed repeats.
            Told++;
            float now = Time.time;
            // A message shows unless it repeats the last text shown within two seconds. For
            // example, the same text at 10.0 and 11.5 shows once, and again at 12.1. If Time.time
            // is now below the last time (the clock was reset), it always shows.
            if (text != s_lastText || now - s_lastAt > 2f || now < s_lastAt)
            {
                p.Message(MessageHud.MessageType.TopLeft, text);
                s_lastText = text;
                s_lastAt = now;
            }
            // HashSet.Add returns false for a key already seen, so each item and reason pair is
            // logged at most once per game.
            if (!s_logged.Add(prefab + "|" + kind)) return;
            if (s_logs < MostLogs) TuneupsPlugin.Log?.LogInfo("Say why a trough refuses food: " + shown + " (" + prefab + ") didn't go into the trough at " + ValharvestTrough.Where(trough) + ": " + reason + ".");
            else if (s_logs == MostLogs) TuneupsPlugin.Log?.LogInfo("Say why a trough refuses food: more refused food isn't logged (the first " + MostLogs + " items and reasons per game are).");
            // Keeps counting past MostLogs, so the limit notice is written exactly once.
            s_logs++;
        }

        private static string Shown(ItemDrop.ItemData item)
        {
            // A missing shared data or name shows as "?".
            return Localize(item?.m_shared?.m_name ?? "?");
        }

        private static string Localize(string text)
        {
            // Before Localization exists, tokens are returned untranslated.
            if (Localization.instance == null) return text;
            return Localization.instance.Localize(text);
        }
    }
}
