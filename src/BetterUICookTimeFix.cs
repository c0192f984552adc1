/*
 * Makes BetterUI's cooking station hover show the cooking time on stations the local game doesn't
 * own. Apply calls Find, which checks that BetterUI's hover method has the expected static shape
 * and contains exactly one ZNetView.IsOwner call. Apply then patches that method with the
 * EveryStation transpiler, which swaps the call for Sees. Harmony runs the transpiler inside the
 * Patch call, so s_hooked tells Apply straight away whether the swap took place. If it didn't, the
 * patch is removed again. Active and State record the outcome, and turning the setting off
 * unpatches.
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
    /// <summary>
    /// BetterUI shows how long the food on a cooking station has left only when the station's
    /// ZNetView is owned by the local game. This replaces that one owner check in BetterUI's
    /// cooking station hover so the time shows on every valid station. Off: BetterUI's own
    /// hover check.
    /// </summary>
    static class BetterUICookTimeFix
    {
        internal const string Section = "4 - BetterUI";
        internal const string Key = "Cooking time on every station";
        internal const string Description =
            "BetterUI shows how long the food on a cooking station has left only when your own game runs that station (the game hands each station to one player's game), so with others nearby the time is often missing. This shows it on every station: the time is in the station's own data, which every player's game has. Only switches on for BetterUI 2.5.13's cooking station hover (or one exactly like it). Off: as BetterUI does it. Can be turned on and off while you play. Each player's own setting.";

        /// <summary>
        /// Type and method that Find looks up in BetterUI's assembly.
        /// </summary>
        const string TheirType = "BetterUI.Patches.HoverText";
        const string TheirMethod = "PatchCookingStation";

        /// <summary>
        /// True only while the transpiler is applied and has actually replaced the owner check.
        /// </summary>
        internal static bool Active { get; private set; }
        /// <summary>
        /// Counts hovers where the time was shown for a station the local game doesn't own.
        /// </summary>
        internal static int Shown;

        /// <summary>
        /// Set by Find and kept so that later Unpatch calls target the same method.
        /// </summary>
        static MethodInfo s_theirs;
        /// <summary>
        /// Written by EveryStation while Harmony patches, and read by Apply right after Patch
        /// returns.
        /// </summary>
        static bool s_hooked;
        /// <summary>
        /// Caps the info log in Sees to its first three hits.
        /// </summary>
        static int s_logs;

        internal static ConfigEntry<bool> Bind(ConfigFile config)
        {
            return config.Bind(Section, Key, true, Description);
        }

        internal static void Apply(bool on)
        {
            try
            {
                // Only acts on a change of setting, so calling Apply(true) twice doesn't patch
                // twice.
                if (on && !Active)
                {
                    string why;
                    if (!Find(out why))
                    {
                        State = "off: " + why;
                        FileLog.Setup(TuneupsPlugin.Log, "Cooking time on every station not used: " + why + ".");
                        return;
                    }
                    // Reset first so that a stale true from an earlier patch can't hide a
                    // transpiler run that found nothing.
                    s_hooked = false;
                    TuneupsPlugin.Harmony.Patch(s_theirs,
                        transpiler: new HarmonyMethod(typeof(BetterUICookTimeFix), "EveryStation"));
                    if (!s_hooked)
                    {
                        // A transpiler that returned the code unchanged still counts as a
                        // registered patch, so it is removed to leave BetterUI exactly as it was.
                        TuneupsPlugin.Harmony.Unpatch(s_theirs, AccessTools.Method(typeof(BetterUICookTimeFix), "EveryStation"));
                        State = "off: couldn't find BetterUI's check in its cooking station hover";
                        FileLog.Setup(TuneupsPlugin.Log, "Cooking time on every station not used: couldn't find BetterUI's check in its cooking station hover.");
                        return;
                    }
                    Active = true;
                    State = "on";
                    FileLog.Setup(TuneupsPlugin.Log, "Cooking time on every station on: BetterUI's cooking time shows on stations another player's game runs too.");
                }
                else if (!on && Active)
                {
                    // Removes only this class's transpiler from the method, not other patches on
                    // it.
                    TuneupsPlugin.Harmony.Unpatch(s_theirs, AccessTools.Method(typeof(BetterUICookTimeFix), "EveryStation"));
                    Active = false;
                    State = "off: turned off in the settings";
                }
                else if (!on)
                    State = "off: turned off in the settings";
            }
            catch (Exception ex)
            {
                // Any failure leaves the feature off, and the method is unpatched best-effort so
                // no half-applied state stays behind.
                Active = false;
                State = "off: an error (" + ex.Message + ")";
                TuneupsPlugin.Log?.LogWarning("Cooking time on every station: " + ex.Message + "; BetterUI's hover is as BetterUI made it.");
                try
                {
                    if (s_theirs != null)
                        TuneupsPlugin.Harmony.Unpatch(s_theirs,
                            AccessTools.Method(typeof(BetterUICookTimeFix), "EveryStation"));
                }
                catch { }
            }
        }

        /// <summary>Found, or says why not</summary>
        internal static bool Find(out string why)
        {
            why = null;
            // A null type is read as BetterUI not being present.
            Type t = OtherMods.Find("MK_BetterUI", "BetterUI", TheirType);
            if (t == null)
            {
                why = "BetterUI isn't installed";
                return false;
            }
            MethodInfo m = AccessTools.DeclaredMethod(t, TheirMethod);
            // The replacement relies on this shape: a static bool method whose first parameter is
            // the CookingStation.
            if (m == null || !m.IsStatic || m.ReturnType != typeof(bool)
                || m.GetParameters().Length < 1
                || m.GetParameters()[0].ParameterType != typeof(CookingStation))
            {
                why = "BetterUI's cooking station hover isn't the one this fix was made for";
                return false;
            }
            // This count looks at every instruction operand, whatever its opcode. With zero owner
            // checks there is nothing to replace, and with two or more it is unclear which one
            // guards the time.
            int ownerChecks = 0;
            foreach (CodeInstruction i in PatchProcessor.GetOriginalInstructions(m))
            {
                MethodInfo c = i.operand as MethodInfo;
                if (c != null && c.Name == "IsOwner" && c.DeclaringType == typeof(ZNetView))
                    ownerChecks++;
            }
            if (ownerChecks != 1)
            {
                why = "BetterUI's cooking station hover checks the station's owner " + ownerChecks.ToString() + " times, not once";
                return false;
            }
            s_theirs = m;
            return true;
        }

        /// <summary>What replaces the owner check: true for every valid station, logged for the first few that aren't ours</summary>
        internal static bool Sees(ZNetView nview)
        {
            // An invalid or missing view still hides the time, as a failed owner check would.
            if (nview == null || !nview.IsValid())
                return false;
            // Owned stations return true just as IsOwner would, so only the other case is counted.
            if (!nview.IsOwner())
            {
                Shown++;
                // The post-increment logs while s_logs is 0, 1 or 2, then stays quiet.
                if (s_logs++ < 3)
                    TuneupsPlugin.Log?.LogInfo("Cooking time on every station: BetterUI's cooking time shown for a station another player's game runs.");
            }
            return true;
        }

        /// <summary>
        /// Replaces the one IsOwner call with Sees, and changes nothing if there isn't exactly one.
        /// </summary>
        internal static IEnumerable<CodeInstruction> EveryStation(IEnumerable<CodeInstruction> instructions)
        {
            // The list is materialised so it can be walked twice and handed back, with edits made
            // in place.
            var code = instructions.ToList();
            int found = 0;
            foreach (CodeInstruction i in code)
            {
                if (i.opcode != OpCodes.Callvirt && i.opcode != OpCodes.Call)
                    continue;
                MethodInfo m = i.operand as MethodInfo;
                if (m != null && m.Name == "IsOwner" && m.DeclaringType == typeof(ZNetView))
                    found++;
            }
            // The transpiler's own check, counting call and callvirt only. Any count other than
            // one returns the code untouched and reports failure through s_hooked.
            if (found != 1)
            {
                s_hooked = false;
                return code;
            }
            foreach (CodeInstruction i in code)
            {
                if (i.opcode != OpCodes.Callvirt && i.opcode != OpCodes.Call)
                    continue;
                MethodInfo m = i.operand as MethodInfo;
                if (m != null && m.Name == "IsOwner" && m.DeclaringType == typeof(ZNetView))
                {
                    // IsOwner is an instance call with the ZNetView already on the stack. Sees is
                    // static and takes that same ZNetView as its one argument and returns bool, so
                    // the stack stays balanced. The opcode becomes Call because callvirt is for
                    // instance methods.
                    i.opcode = OpCodes.Call;
                    i.operand = AccessTools.Method(typeof(BetterUICookTimeFix), "Sees");
                }
            }
            s_hooked = true;
            return code;
        }

        /// <summary>
        /// Human-readable status, updated by every branch of Apply.
        /// </summary>
        internal static string State = "off: not set up yet";
    }
}
