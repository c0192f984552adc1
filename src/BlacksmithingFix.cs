using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;

namespace Tuneups
{
    // BlacksmithingExpanded's elemental check (HasElementalDamageBonus) decides whether a weapon's
    // upgrade leaves out the extra element. This puts a prefix on that check so that it answers
    // "no elemental bonus", and the extra element comes either way. Nothing else of
    // BlacksmithingExpanded is patched.
    //
    // Works with BlacksmithingExpanded 1.2.4 or one exactly like it (see Find). On by default; a
    // per-player setting, which applies from the next weapon crafted or upgraded.
    internal static class BlacksmithingFix
    {
        internal const string Guid = "org.bepinex.plugins.blacksmithingexpanded";
        internal const string Section = "8 - BlacksmithingExpanded";
        internal const string Key = "Keep the extra element";
        internal const string Description =
            "With BlacksmithingExpanded's \"Boost elemental weapons\" on, a weapon that already has an element " +
            "(Frostner's frost, a fire staff's fire) may get its upgrade bonus on that element. BlacksmithingExpanded " +
            "then leaves out the extra element it gives weapons once you reach its elemental level (75), so the " +
            "weapon ends up with fewer points than if the bonus had gone to its physical damage. This gives the " +
            "extra element either way, so the bonus may go to the weapon's element without costing you points. " +
            "Counts from the next time you craft or upgrade a weapon. Only switches on with BlacksmithingExpanded " +
            "1.2.4's check (or one exactly like it). Off: as BlacksmithingExpanded does it. Can be turned on and off " +
            "while you play. Each player's own setting (for the weapons you make).";

        // The five BlacksmithingItemData fields the check reads. They are read by reflection, so no
        // reference to BlacksmithingExpanded's types is needed.
        internal static readonly string[] Elements =
            { "damageFire", "damageFrost", "damageLightning", "damagePoison", "damageSpirit" };

        internal static bool Active { get; private set; }
        internal static string State = "off: not set up yet";
        /// <summary>
        /// Counts only the calls where the item had at least one element above zero.
        /// </summary>
        internal static int Kept;            // times the check returned "no elemental bonus" where it returned "yes" otherwise

        private static MethodInfo s_has;
        private static FieldInfo[] s_fields;   // indexed as Elements
        private static bool s_patched;
        private static int s_logs, s_errors;

        internal static ConfigEntry<bool> Bind(ConfigFile config)
        {
            return config.Bind(Section, Key, true, Description);
        }

        // BlacksmithingExpanded's main type, or null when it isn't installed.
        internal static Type BseType() =>
            OtherMods.Find(Guid, "BlacksmithingExpanded", "BlacksmithingExpanded.BlacksmithingExpanded");

        internal static void Apply(bool on)
        {
            try
            {
                // Turning off leaves the prefix in place; it passes every call through while
                // Active is false.
                if (!on)
                {
                    Active = false;
                    State = "off: turned off in the settings";
                    return;
                }
                if (!s_patched)
                {
                    if (!Find(out string why))
                    {
                        State = "off: " + why;
                        FileLog.Setup(TuneupsPlugin.Log, "Keep the extra element not used: " + why + ".");
                        return;
                    }
                    TuneupsPlugin.Harmony.Patch(s_has,
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(BlacksmithingFix), nameof(BeforeCheck))));
                    s_patched = true;
                }
                Active = true;
                State = "on";
                FileLog.Setup(TuneupsPlugin.Log,
                    "Keep the extra element on: BlacksmithingExpanded's extra element comes even when a weapon's " +
                    "upgrade bonus went to its own element.");
            }
            catch (Exception e)
            {
                Active = false;
                State = "off: an error (" + e.Message + ")";
                TuneupsPlugin.Log?.LogWarning("Keep the extra element: " + e.Message +
                    "; BlacksmithingExpanded works as it does on its own.");
            }
        }

        // The check must be static, take one BlacksmithingItemData and return bool; it must call and
        // store nothing, and read exactly the five element fields.
        internal static bool Find(out string why)
        {
            why = null;
            Type bse = BseType();
            if (bse == null) { why = "BlacksmithingExpanded isn't installed"; return false; }
            MethodInfo has = AccessTools.DeclaredMethod(bse, "HasElementalDamageBonus");
            // The parameter type is matched by name, because this code has no reference to
            // BlacksmithingExpanded's types.
            Type param = has != null && has.GetParameters().Length == 1 ? has.GetParameters()[0].ParameterType : null;

            if (has == null || !has.IsStatic || has.ReturnType != typeof(bool)
                || param == null || param.Name != "BlacksmithingItemData")
            {
                why = "BlacksmithingExpanded's elemental check isn't the one this fix was made for";
                return false;
            }
            var fields = new FieldInfo[Elements.Length];
            for (int i = 0; i < Elements.Length; i++)
            {
                fields[i] = AccessTools.DeclaredField(param, Elements[i]);
                if (fields[i] == null || fields[i].FieldType != typeof(float))
                { why = "BlacksmithingExpanded's item data has no " + Elements[i]; return false; }
            }
            var fieldsRead = new HashSet<string>();
            // An original that calls nothing and stores nothing has no effects besides its answer.
            // Skipping it then loses nothing but that answer.
            foreach (CodeInstruction ins in PatchProcessor.GetOriginalInstructions(has))
            {
                if (ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt
                    || ins.opcode == OpCodes.Stfld || ins.opcode == OpCodes.Stsfld)
                { why = "BlacksmithingExpanded's elemental check does more than this fix was made for"; return false; }
                if (ins.opcode == OpCodes.Ldfld && ins.operand is FieldInfo f)
                    fieldsRead.Add(f.Name);
            }
            // The method must read exactly the five element fields, no more and no fewer.
            if (!fieldsRead.SetEquals(Elements))
            { why = "BlacksmithingExpanded's elemental check reads other things (" + string.Join(", ", fieldsRead) + ")";
                return false; }
            s_has = has;
            s_fields = fields;
            return true;
        }

        // Answers "no elemental bonus" for every item while on; where the item has an element, the
        // first one found is counted and logged a few times.
        private static bool BeforeCheck(object __0, ref bool __result)
        {
            // Returning true lets BlacksmithingExpanded's own check run and answer.
            if (!Active) return true;
            try
            {
                string element = null;
                float amount = 0f;
                if (__0 != null)
                    for (int i = 0; i < s_fields.Length; i++)
                    {
                        float value = (float)s_fields[i].GetValue(__0);
                        // Substring(6) drops the "damage" prefix, so "damageFire" becomes "fire".
                        // Only the first element above zero is reported.
                        if (value > 0f) { element = Elements[i].Substring(6).ToLowerInvariant(); amount = value; break; }
                    }
                __result = false;
                if (element != null)
                {
                    Kept++;
                    // Only the first 10 such cases are logged, and only the first 3 errors below.
                    if (s_logs++ < 10)
                        TuneupsPlugin.Log?.LogInfo("Keep the extra element: the weapon's upgrade bonus went to " +
                            "its own " + element + " (+" + amount.ToString("0.#", CultureInfo.InvariantCulture) + "); " +
                            "BlacksmithingExpanded's extra element is added too.");
                }
                // False skips the original check, so __result (false) is the answer.
                return false;
            }
            catch (Exception e)
            {
                if (s_errors++ < 3)
                    TuneupsPlugin.Log?.LogWarning("Keep the extra element: " + e.Message +
                        "; BlacksmithingExpanded decides this one.");
                // On an error, the original check runs and its answer stands for this call.
                return true;
            }
        }
    }
}
