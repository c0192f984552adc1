using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Tuneups;

// Makes BetterUI stop adding the level number to the name of a creature's health bar you can't see.
// BetterUI doesn't check whether the bar is shown before adding it, so the names of hidden bars keep
// growing. The game writes a bar's name afresh when the bar shows, so every bar you can see ends up
// looking the same as it does now.
//
// This skips that one step in BetterUI's enemy HUD update; all the other changes BetterUI makes still
// run. It only does anything if the game's code and BetterUI's code match the fingerprints this fix
// was made for, with no other mod changing the enemy HUD, and there is exactly one "add the level"
// step in it; otherwise it does nothing. You can turn it on and off while you play.
internal static class BetterUIHudFix
{
    internal const string Guid = "MK_BetterUI";
    internal const string Section = "4 - BetterUI";
    internal const string Key = "Faster enemy HUD";

    internal const string Description =
        "Makes BetterUI's enemy HUD stop adding the level number (Lv.) to the names of health bars you can't " +
        "see: creatures you haven't looked at for a while, or that are behind you. BetterUI adds it to a hidden " +
        "bar's name again every frame, so the name grows the longer you stay near the same creatures; near pens " +
        "full of animals that costs a few milliseconds a frame and a lot of memory. The game writes a bar's name " +
        "afresh whenever the bar shows, so every bar you see looks exactly the same. Only switches on for BetterUI " +
        "2.5.13's enemy HUD (or one exactly like it) on Valheim 1.0.17, when no other mod changes the enemy HUD, " +
        "and switches itself off if anything doesn't add up. Can be turned on and off while you play. Each " +
        "player's own setting.";

    // The code this fix was made for: BetterUI's 'BetterEnemyHud.UpdateHudsPostfix', and the game's
    // enemy-HUD method it runs after.
    private const string PatchType = "BetterUI.GameClasses.BetterEnemyHud";
    private const string PatchName = "UpdateHudsPostfix";
    internal const string TheirFingerprint = "d9448a54ee406296";
    internal const string GameFingerprint = "fe7ddb55e24e46ba";

    private static MethodInfo s_theirs;
    private static bool s_missLogged;

    internal static bool Active { get; private set; }
    internal static bool Hooked { get; private set; }
    internal static string State = "off: not set up yet";

    // Valheim's enemy-HUD method the change is in
    internal static MethodBase UpdateHuds =>
        AccessTools.DeclaredMethod(typeof(EnemyHud), "UpdateHuds",
            new[] { typeof(Player), typeof(Sadle), typeof(float) });

    internal static ConfigEntry<bool> Bind(ConfigFile config) =>
        config.Bind(Section, Key, true, Description);

    internal static void Apply(bool on)
    {
        try
        {
            // Turning on when already active, or off when already off, does nothing beyond
            // updating the state text.
            if (on && !Active) TurnOn();
            else if (!on && Active) TurnOff("turned off in the settings");
            else if (!on) State = "off: turned off in the settings";
        }
        catch (Exception e)
        {
            TuneupsPlugin.Log?.LogWarning($"BetterUI enemy HUD fix: {e.Message}; left as BetterUI made it.");
            // Unpatching only our transpiler leaves BetterUI's own postfix in place; any failure
            // here is swallowed so the catch still ends in the off state.
            try { if (Active || s_theirs != null) TuneupsPlugin.Harmony.Unpatch(s_theirs, AccessTools.Method(typeof(BetterUIHudFix), nameof(SkipHiddenNames))); } catch { }
            Active = false;
            State = $"off: an error ({e.Message})";
        }
    }

    private static void TurnOn()
    {
        if (!Find(out var why))
        {
            State = $"off: {why}";
            FileLog.Setup(TuneupsPlugin.Log, $"BetterUI enemy HUD fix not used: {why}.");
            return;
        }
        // Harmony runs the transpiler inside Patch, which sets Hooked; it is cleared first so a
        // stale true from an earlier run can't pass.
        Hooked = false;
        s_missLogged = false;
        TuneupsPlugin.Harmony.Patch(s_theirs,
            transpiler: new HarmonyMethod(typeof(BetterUIHudFix), nameof(SkipHiddenNames)));
        // The transpiler returns the code unchanged when the step isn't found, so the no-op patch
        // is removed again and the fix stays off.
        if (!Hooked)
        {
            TuneupsPlugin.Harmony.Unpatch(s_theirs, AccessTools.Method(typeof(BetterUIHudFix), nameof(SkipHiddenNames)));
            State = "off: couldn't find the level number step in BetterUI's enemy HUD";
            FileLog.Setup(TuneupsPlugin.Log, "BetterUI enemy HUD fix not used: couldn't find the level number step in its code.");
            return;
        }
        Active = true;
        State = "on";
        FileLog.Setup(TuneupsPlugin.Log, "BetterUI enemy HUD fix on: hidden health bars no longer get the level number added to their names every frame.");
    }

    private static void TurnOff(string why)
    {
        TuneupsPlugin.Harmony.Unpatch(s_theirs, AccessTools.Method(typeof(BetterUIHudFix), nameof(SkipHiddenNames)));
        Active = false;
        State = $"off: {why}";
        FileLog.Setup(TuneupsPlugin.Log, $"BetterUI enemy HUD fix off ({why}); BetterUI's own enemy HUD is back.");
    }

    // Checks, in order: the game's enemy HUD method is there, BetterUI's postfix is on it, no other mod
    // (besides BetterUI and this one) patches it, and both the game's method and BetterUI's postfix
    // match the fingerprints this fix was made for.
    internal static bool Find(out string why)
    {
        why = null;
        var method = UpdateHuds;
        if (method == null)
        {
            why = "the game's enemy HUD isn't the one this fix was made for";
            return false;
        }
        var info = Harmony.GetPatchInfo(method);
        var theirs = info?.Postfixes.FirstOrDefault(p => p.PatchMethod != null &&
                                                         p.PatchMethod.DeclaringType != null &&
                                                         p.PatchMethod.DeclaringType.FullName == PatchType &&
                                                         p.PatchMethod.Name == PatchName);
        if (theirs == null)
        {
            why = "BetterUI (or its enemy HUD) isn't there";
            return false;
        }
        // Every patch owner other than BetterUI's and this plugin's counts as interference,
        // including any other BetterUI prefix or transpiler under a different owner.
        string mod = info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers)
            .Select(p => p.owner).FirstOrDefault(o => o != theirs.owner && o != "sylero.Tuneups");
        if (mod != null)
        {
            why = $"another mod ({mod}) also changes the enemy HUD";
            return false;
        }
        // The game's method is checked before BetterUI's, and s_theirs is set only once that
        // passes, so a mismatch on the game leaves it untouched.
        if (!Matches(method, GameFingerprint))
        {
            why = "the game's enemy HUD isn't the one this fix was made for";
            return false;
        }
        s_theirs = theirs.PatchMethod;
        if (!Matches(s_theirs, TheirFingerprint))
        {
            why = "its enemy HUD isn't the one this fix was made for";
            return false;
        }
        return true;
    }

    private static bool Matches(MethodBase method, string fingerprint)
    {
        // Any error while fingerprinting counts as a mismatch, so an unreadable method keeps the
        // fix off instead of throwing.
        try { return IL.Fingerprint(method) == fingerprint; }
        catch { return false; }
    }

    // True if the bar exists and is hidden
    internal static bool Hidden(GameObject gui) =>
        gui != null && !gui.activeSelf;

    // The patch: BetterUI's update, with the step that adds the level number to a name (below) only
    // run when the bar behind the name is shown
    internal static IEnumerable<CodeInstruction> SkipHiddenNames(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var at = FindNameStep(code, out var skipHere, out var loadHud, out var gui);
        // Harmony can run the transpiler again whenever the method is repatched; if the step is
        // gone by then, the unchanged code is returned and the warning is logged once.
        if (at < 0)
        {
            Hooked = false;
            if (Active)
            {
                State = "off: another mod changed BetterUI's enemy HUD code; BetterUI's own runs";
                if (!s_missLogged) TuneupsPlugin.Log?.LogWarning("BetterUI enemy HUD fix: another mod changed BetterUI's enemy HUD code; BetterUI's own runs as it is.");
                s_missLogged = true;
            }
            return code;
        }
        // whatever points at the step is pointed at the first of the extra instructions instead
        var start = new CodeInstruction(loadHud.opcode, loadHud.operand);
        // Moving the labels keeps any jump into the step running the visibility check first
        // instead of landing past it.
        start.labels.AddRange(code[at].labels);
        code[at].labels.Clear();
        // Loads the bar, reads its 'm_gui', and jumps to the guard's own target when the bar
        // exists and is hidden, so a hidden bar skips exactly what the 'enemyLevelStyle' guard
        // would skip.
        code.InsertRange(at, new[]
        {
            start,
            new CodeInstruction(OpCodes.Ldfld, gui),
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(BetterUIHudFix), nameof(Hidden))),
            new CodeInstruction(OpCodes.Brtrue, skipHere)
        });
        Hooked = true;
        return code;
    }

    // Where BetterUI adds its tag to a bar's name: a read of the 'enemyLevelStyle' setting's value, a
    // guard that jumps past the step if it's off, then a load of the bar reading its 'm_name'; between
    // there and the guard's target there must be a call of 'string.Insert' and a write of the text.
    // Exactly one such step must be found.
    internal static int FindNameStep(List<CodeInstruction> code, out Label skip, out CodeInstruction loadHud, out FieldInfo gui)
    {
        skip = default;
        loadHud = null;
        gui = null;
        int found = -1;
        // Starts at 3 because the pattern looks three instructions back, and stops one short of
        // the end because it reads the instruction after the load.
        for (int i = 3; i + 1 < code.Count; i++)
        {
            if (code[i - 3].opcode != OpCodes.Ldsfld || code[i - 3].operand is not FieldInfo value || value.Name != "enemyLevelStyle") continue;
            if (code[i - 2].opcode != OpCodes.Callvirt && code[i - 2].opcode != OpCodes.Call) continue;
            if (code[i - 2].operand is not MethodInfo get || get.Name != "get_" + nameof(ConfigEntry<int>.Value)) continue;
            if (code[i - 1].opcode != OpCodes.Brfalse && code[i - 1].opcode != OpCodes.Brfalse_S) continue;
            if (code[i - 1].operand is not Label to) continue;
            if (!IsLoadLocal(code[i].opcode) || code[i + 1].opcode != OpCodes.Ldfld) continue;
            if (code[i + 1].operand is not FieldInfo name || name.Name != "m_name") continue;
            var guiField = AccessTools.Field(name.DeclaringType, "m_gui");
            // Without a GameObject 'm_gui' on the bar's type there is nothing to test, so the
            // search gives up outright.
            if (guiField == null || guiField.FieldType != typeof(GameObject)) return -1;
            // The search starts at the step, so only a forward target counts; a guard whose label
            // sits earlier gives -1 and the patch is not applied.
            int jump = code.FindIndex(i, c => c.labels.Contains(to));
            if (jump < 0) return -1;
            bool insert = false, write = false;
            // Both a 'string.Insert' call and a 'set_text' call must fall inside the guarded
            // range, or the match may not be the name step and nothing is changed.
            for (int k = i; k < jump; k++)
            {
                if (code[k].operand is MethodInfo m)
                {
                    if (m.Name == nameof(string.Insert) && m.DeclaringType == typeof(string)) insert = true;
                    if (m.Name == "set_text") write = true;
                }
            }
            if (!insert || !write) return -1;
            // A second match means the code is not the shape this was made for, so the whole
            // search fails rather than picking one.
            if (found >= 0) return -1; // one step only
            found = i;
            skip = to;
            loadHud = code[i];
            gui = guiField;
        }
        return found;
    }

    private static bool IsLoadLocal(OpCode op) =>
        op == OpCodes.Ldloc_0 || op == OpCodes.Ldloc_1 || op == OpCodes.Ldloc_2 || op == OpCodes.Ldloc_3 ||
        op == OpCodes.Ldloc_S || op == OpCodes.Ldloc;
}
