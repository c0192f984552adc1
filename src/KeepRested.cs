/*
 * Carries the Rested status effect's remaining time across logouts. BeforeSave is a prefix on
 * Player.Save: it stores the effect's total duration and elapsed time in the player's m_customData
 * under one key, or removes the key when there is nothing worth keeping. BeforeDeath clears that
 * key. After the local player spawns, AfterSpawn reads the key once per Game.Start (NewSession
 * resets the flag) and removes it. It then re-adds Rested and sets the duration and elapsed time
 * so the remaining time matches what was saved. The patches stay applied once made, and Active
 * gates what the handlers do.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Tuneups
{
    /// <summary>
    /// Keep Rested between sessions. Before the player is saved, the time Rested has left is
    /// written into the character's custom data; after the local player spawns, once per game
    /// start, Rested is given back with that time. Dying clears the saved time.
    /// </summary>
    static class KeepRested
    {
        internal const string Section = "10 - Rested";
        internal const string Key = "Keep rested between sessions";
        internal const string Description =
            "When you log out while Rested, the time it had left is kept with your character, and you are Rested again for that long when you next log in (the time doesn't run while you're away). Not after you die: dying still ends it. Off: Rested ends when you log out, as in the game. Each player's own setting.";

        /// <summary>
        /// Key in the player's custom data that holds the "ttl;time" string.
        /// </summary>
        const string DataKey = "sylero_tuneups_rested";

        internal static bool Active { get; private set; }
        /// <summary>
        /// Counts successful restores.
        /// </summary>
        internal static int Restored;

        /// <summary>
        /// Harmony patches are applied once and never removed; turning the setting off only clears
        /// Active.
        /// </summary>
        static bool s_patched;
        /// <summary>
        /// Stops a second spawn in the same game (a respawn, for example) from restoring again.
        /// </summary>
        static bool s_doneThisSession;
        static int s_logs;

        // "m_time"; null if the game has no such field, instead of throwing.
        static readonly AccessTools.FieldRef<StatusEffect, float> TimeOf = MakeTimeOf();

        /// <summary>
        /// FieldRefAccess throws when the field is absent, and the catch turns that into the null
        /// that Apply checks.
        /// </summary>
        static AccessTools.FieldRef<StatusEffect, float> MakeTimeOf()
        {
            try { return AccessTools.FieldRefAccess<StatusEffect, float>("m_time"); }
            catch { return null; }
        }

        internal static ConfigEntry<bool> Bind(ConfigFile config)
        {
            return config.Bind(Section, Key, true, Description);
        }

        internal static void Apply(bool on)
        {
            try
            {
                // Turning off doesn't unpatch. The handlers see Active false instead.
                if (!on)
                {
                    Active = false;
                    State = "off: turned off in the settings";
                    return;
                }
                // Every handler reads or writes m_time through TimeOf, so without it nothing is
                // patched.
                if (TimeOf == null)
                {
                    State = "off: the game's status effect timer wasn't found";
                    return;
                }
                if (!s_patched)
                {
                    TuneupsPlugin.Harmony.Patch(
                        AccessTools.Method(typeof(Player), "Save"),
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(KeepRested), "BeforeSave")));
                    TuneupsPlugin.Harmony.Patch(
                        AccessTools.Method(typeof(Player), "OnSpawned"),
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(KeepRested), "AfterSpawn")));
                    TuneupsPlugin.Harmony.Patch(
                        AccessTools.Method(typeof(Player), "OnDeath"),
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(KeepRested), "BeforeDeath")));
                    TuneupsPlugin.Harmony.Patch(
                        AccessTools.Method(typeof(Game), "Start"),
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(KeepRested), "NewSession")));
                    s_patched = true;
                }
                Active = true;
                State = "on";
            }
            catch (Exception ex)
            {
                Active = false;
                State = "off: an error (" + ex.Message + ")";
                TuneupsPlugin.Log?.LogWarning("Keep rested between sessions: " + ex.Message + "; Rested ends when you log out, as in the game.");
            }
        }

        /// <summary>
        /// Logs only the first 20 notes per run.
        /// </summary>
        static void Note(string text)
        {
            if (s_logs++ < 20) TuneupsPlugin.Log?.LogInfo("Keep rested: " + text);
        }

        /// <summary>Once per game start</summary>
        static void NewSession()
        {
            s_doneThisSession = false;
        }

        static void BeforeSave(Player __instance)
        {
            try
            {
                // Only the local player's save is touched, and nothing happens while the setting
                // is off.
                if (!Active || __instance == null || __instance != Player.m_localPlayer || __instance.m_customData == null)
                    return;
                StatusEffect se = __instance.GetSEMan()?.GetStatusEffect(SEMan.s_statusEffectRested);
                // No Rested or a dead player removes the key, so a stale time from an earlier save
                // can't come back.
                if (se == null || __instance.IsDead())
                {
                    __instance.m_customData.Remove(DataKey);
                    return;
                }
                // Remaining seconds is the total minus the time elapsed. For example, ttl 600 with
                // m_time 450 leaves 150, and Write stores "600;450".
                float left = se.m_ttl - TimeOf(se);
                // Under one second left is treated as no Rested, which matches Read's rejection of
                // time >= ttl - 1.
                if (left < 1f)
                {
                    __instance.m_customData.Remove(DataKey);
                    return;
                }
                __instance.m_customData[DataKey] = Write(se.m_ttl, TimeOf(se));
            }
            catch { }
        }

        static void BeforeDeath(Player __instance)
        {
            try
            {
                if (__instance != null && __instance == Player.m_localPlayer)
                    __instance.m_customData?.Remove(DataKey);
            }
            catch { }
        }

        static void AfterSpawn(Player __instance)
        {
            try
            {
                // The flag is set before the key is read, so even a spawn without saved data uses
                // up this session's one chance.
                if (__instance == null || __instance != Player.m_localPlayer || s_doneThisSession)
                    return;
                s_doneThisSession = true;
                string text;
                if (__instance.m_customData == null || !__instance.m_customData.TryGetValue(DataKey, out text))
                    return;
                // Removed before the Active check, so saved time is used at most once and is
                // dropped if the setting is off at login.
                __instance.m_customData.Remove(DataKey);
                if (!Active)
                    return;
                float ttl, time;
                if (!Read(text, out ttl, out time))
                {
                    Note("couldn't read the saved time (" + text + ").");
                    return;
                }
                SEMan sem = __instance.GetSEMan();
                StatusEffect se = sem.GetStatusEffect(SEMan.s_statusEffectRested);
                // Skips the restore when the current Rested already has at least the saved
                // remaining time. For example, 200 s left now against a saved 600;450 (150 s)
                // keeps the current effect.
                if (se != null && se.m_ttl - TimeOf(se) >= ttl - time)
                {
                    Note("already rested for longer than the saved " + F(ttl - time) + " s.");
                    return;
                }
                StatusEffect added = sem.AddStatusEffect(SEMan.s_statusEffectRested, true);
                if (added == null)
                {
                    Note("the game didn't add Rested.");
                    return;
                }
                // Restoring both the duration and the elapsed time reproduces the saved remainder
                // even when ttl differs from the effect's default.
                added.m_ttl = ttl;
                TimeOf(added) = time;
                Restored++;
                Note("rested again for " + F(ttl - time) + " s (of " + F(ttl) + " s), as when you logged out.");
            }
            catch (Exception ex)
            {
                Note("giving Rested back failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Whole seconds, for log text only.
        /// </summary>
        static string F(float v)
        {
            return v.ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>Two numbers, ';' between, both invariant</summary>
        internal static string Write(float ttl, float time)
        {
            // Invariant culture keeps the decimal point a '.', so ';' stays the only separator. Up
            // to three decimals are kept.
            return ttl.ToString("0.###", CultureInfo.InvariantCulture) + ";"
                 + time.ToString("0.###", CultureInfo.InvariantCulture);
        }

        internal static bool Read(string text, out float ttl, out float time)
        {
            ttl = time = 0f;
            if (string.IsNullOrEmpty(text))
                return false;
            // Anything other than exactly two parts, such as "600" or "1;2;3", is rejected.
            var p = text.Split(';');
            if (p.Length != 2)
                return false;
            if (!float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out ttl) ||
                !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out time))
                return false;
            // Bounds-check the values. ttl must be in (0, 100000], time must be non-negative, and
            // at least one second must remain. For example, "600;599.5" fails because 599.5 >=
            // 599.
            if (float.IsNaN(ttl) || float.IsNaN(time) || ttl <= 0f || ttl > 100000f || time < 0f || time >= ttl - 1f)
                return false;
            return true;
        }

        /// <summary>
        /// Human-readable status, updated by Apply.
        /// </summary>
        internal static string State = "off: not set up yet";
    }
}
