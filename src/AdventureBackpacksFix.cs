using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Tuneups;

/// <summary>
/// Adventure Backpacks puts a check on ZNetView.IsOwner that asks whether an
/// object is a backpack. This fix puts its own prefix in that check's place.
/// The new prefix skips the check for objects that have network data and runs
/// Adventure Backpacks' own check for all others.
///
/// The fix is used only when that check and Adventure Backpacks' network setup
/// skip look exactly as this fix expects. It also needs the place where backpacks
/// are made. It switches itself off, until the game is restarted, the first time
/// a backpack turns up with network data of its own. It does the same the first
/// time looking at one fails. When it is off, Adventure Backpacks' own check is
/// back unchanged.
/// </summary>
internal static class AdventureBackpacksFix
{
    internal const string Guid = "vapok.mods.adventurebackpacks";
    const string ProxyName = "AB_BackpackProxy";
    const string IsOwnerPatchType = "AdventureBackpacks.Patches.ContainerPatches+ZNetViewIsOwnerPatch";
    const string AwakePatchType = "AdventureBackpacks.Patches.ContainerPatches+ZNetViewAwakePatch";
    const string ProxyMaker = "AdventureBackpacks.Extensions.PlayerExtensions";

    internal delegate bool CheckFn(ZNetView view, ref bool result);

    internal static bool Active { get; private set; }
    internal static string State = "off: not set up yet";

    static CheckFn? s_theirs;
    static MethodInfo? s_theirMethod;
    static Patch? s_theirPatch;
    static MethodInfo? s_proxyMaker;
    static bool s_givenUp;
    static string s_givenUpWhy = "";

    internal const string NotNeeded = "not needed: Adventure Backpacks' own check already skips objects with network data, as this fix did (Adventure Backpacks 2.3.2 does)";

    static MethodBase IsOwner => AccessTools.Method(typeof(ZNetView), "IsOwner")!;
    static MethodBase ZNetViewAwake => AccessTools.Method(typeof(ZNetView), "Awake")!;

    /// <summary>Their check, unless the object has data. (Prefix in place of theirs.)</summary>
    internal static bool FastIsOwner(ZNetView __instance, ref bool __result)
    {
        // Returning true lets Harmony run the game's own IsOwner. Objects with network data
        // therefore never reach Adventure Backpacks' check, and all others get their check through
        // the delegate Find built.
        if (__instance.GetZDO() is not null) return true;
        return s_theirs!(__instance, ref __result);
    }

    /// <summary>Checks that a backpack does not have data of its own (Postfix on their proxy maker).</summary>
    internal static void AfterProxy(Container __result)
    {
        try
        {
            // Active is checked because the postfix can still be called while the fix is being
            // switched off. A null container has nothing to look at.
            if (!Active || __result == null) return;
            ZNetView? nv = __result.GetComponent<ZNetView>();
            // Our prefix skips their check for any object with network data. A backpack with data
            // of its own would then lose their check, so the fix gives up.
            if (nv != null && nv.GetZDO() is not null)
                GiveUp("a backpack had network data of its own");
        }
        catch (Exception e)
        {
            GiveUp("looking at a backpack failed: " + e.Message);
        }
    }

    /// <summary>Turns the fix on or off to match the setting.</summary>
    internal static void Apply(bool on)
    {
        try
        {
            if (on && !Active && !s_givenUp)
                TurnOn();
            else if (!on && Active)
                TurnOff("turned off in the settings");
            else if (!on && !s_givenUp)
                State = "off: turned off in the settings";
            else if (on && !Active && s_givenUp)
                TuneupsPlugin.Log?.LogWarning($"Adventure Backpacks fix stays off until you restart the game: it switched itself off earlier ({s_givenUpWhy}).");
        }
        catch (Exception e)
        {
            TuneupsPlugin.Log?.LogWarning($"Adventure Backpacks fix: {e.Message}; left as Adventure Backpacks made it.");
            // This may throw while switching off. Any error is swallowed so State below still
            // records why the fix is off.
            try { if (Active) TurnOff("an error"); } catch { }
            State = $"off: an error ({e.Message})";
        }
    }

    static void TurnOn()
    {
        if (!Find(out string why))
        {
            State = $"off: {why}";
            FileLog.Setup(TuneupsPlugin.Log, $"Adventure Backpacks fix not used: {why}.");
            return;
        }

        Harmony h = TuneupsPlugin.Harmony;
        // Our prefix is added before theirs is removed, so IsOwner always has one of the two. It
        // copies their priority, before and after, so it keeps their place among other mods'
        // prefixes.
        h.Patch(IsOwner, prefix: new HarmonyMethod(typeof(AdventureBackpacksFix), nameof(FastIsOwner))
            {
                priority = s_theirPatch!.priority, before = s_theirPatch.before!, after = s_theirPatch.after!
            });
        h.Unpatch(IsOwner, s_theirMethod!);
        if (s_proxyMaker is not null)
            h.Patch(s_proxyMaker, postfix: new HarmonyMethod(typeof(AdventureBackpacksFix), nameof(AfterProxy)));

        Active = true;
        State = "on";
        FileLog.Setup(TuneupsPlugin.Log, "Adventure Backpacks fix on: objects with network data skip the backpack name check.");
    }

    static void TurnOff(string why)
    {
        Harmony h = TuneupsPlugin.Harmony;
        // This mirrors TurnOn. Their prefix goes back with its old ordering before ours comes off.
        h.Patch(IsOwner, prefix: new HarmonyMethod(s_theirMethod!)
            {
                priority = s_theirPatch!.priority, before = s_theirPatch.before!, after = s_theirPatch.after!
            });
        h.Unpatch(IsOwner, AccessTools.Method(typeof(AdventureBackpacksFix), nameof(FastIsOwner))!);
        if (s_proxyMaker is not null)
            h.Unpatch(s_proxyMaker, AccessTools.Method(typeof(AdventureBackpacksFix), nameof(AfterProxy))!);

        Active = false;
        State = $"off: {why}";
        FileLog.Setup(TuneupsPlugin.Log, $"Adventure Backpacks fix off ({why}); Adventure Backpacks' own check is back.");
    }

    /// <summary>Something unexpected while the fix is on: take your own fix off, keep theirs going.</summary>
    static void GiveUp(string why)
    {
        // The flag is set before TurnOff runs, so Apply cannot turn the fix on again even if
        // TurnOff throws.
        s_givenUp = true;
        s_givenUpWhy = why;
        TuneupsPlugin.Log?.LogWarning($"Adventure Backpacks fix switched itself off: {why}. Adventure Backpacks' own check is back and nothing was changed. The fix stays off until you restart the game.");
        try { if (Active) TurnOff(why); }
        catch (Exception e) { TuneupsPlugin.Log?.LogWarning($"Adventure Backpacks fix: switching off failed: {e.Message}"); }
        State = $"off: it switched itself off ({why}); stays off until you restart the game";
    }

    static bool Find(out string why)
    {
        why = "";
        Patches? info = Harmony.GetPatchInfo(IsOwner);
        s_theirPatch = info?.Prefixes.FirstOrDefault(p =>
            p.PatchMethod is not null && p.PatchMethod.DeclaringType is not null &&
            p.PatchMethod.DeclaringType.FullName == IsOwnerPatchType && p.PatchMethod.Name == "Prefix");
        if (s_theirPatch is null)
        {
            why = "Adventure Backpacks (or its check) isn't there";
            return false;
        }
        s_theirMethod = s_theirPatch.PatchMethod!;
        ParameterInfo[] ps = s_theirMethod.GetParameters();
        // The method must match CheckFn exactly: it returns bool and takes a ZNetView and a ref
        // bool. Otherwise Delegate.CreateDelegate further down would throw.
        if (s_theirMethod.ReturnType != typeof(bool) || ps.Length != 2 || ps[0].ParameterType != typeof(ZNetView) || ps[1].ParameterType != typeof(bool).MakeByRefType())
        {
            why = "its check takes different arguments than expected";
            return false;
        }
        // This test runs before LooksLike. LooksLike would also reject a GetZDO call, but it would
        // report a misleading reason.
        if (SkipsNetworkObjects(s_theirMethod))
        {
            why = NotNeeded;
            return false;
        }
        if (!LooksLike(s_theirMethod, true, out string diff))
        {
            why = $"its check isn't the one this fix was made for ({diff})";
            return false;
        }

        Patch? pre = Harmony.GetPatchInfo(ZNetViewAwake)?.Prefixes.FirstOrDefault(p =>
            p.PatchMethod is not null && p.PatchMethod.DeclaringType is not null &&
            p.PatchMethod.DeclaringType.FullName == AwakePatchType && p.PatchMethod.Name == "Prefix");
        if (pre is null)
        {
            why = "its network setup skip for backpacks isn't there";
            return false;
        }
        // The Awake prefix is checked with setsAnswer false, so it must never write through a ref.
        if (!LooksLike(pre.PatchMethod!, false, out diff))
        {
            why = $"its network setup skip isn't the one this fix was made for ({diff})";
            return false;
        }

        // The delegate is made only once every check has passed, so FastIsOwner never calls an
        // unchecked method.
        s_theirs = (CheckFn)Delegate.CreateDelegate(typeof(CheckFn), s_theirMethod);
        Type? pt = s_theirMethod.DeclaringType!.Assembly.GetType(ProxyMaker);
        s_proxyMaker = pt is null ? null : AccessTools.Method(pt, "GetBackpackContainerProxy");
        // Without the proxy maker, AfterProxy cannot watch for backpacks with data, so the fix is
        // not used at all.
        if (s_proxyMaker is null || s_proxyMaker.ReturnType != typeof(Container))
        {
            why = "the place it makes backpacks isn't there";
            return false;
        }
        return true;
    }

    /// <summary>
    /// True when the check itself already gets the network data of the object
    /// (calls ZNetView.GetZDO), as Adventure Backpacks 2.3.2 does.
    /// </summary>
    internal static bool SkipsNetworkObjects(MethodInfo method)
    {
        try
        {
            // If the body cannot be read, the answer is false. LooksLike then decides whether the
            // fix is used.
            return IL.Read(method).Any(ci =>
                (ci.Op == OpCodes.Call || ci.Op == OpCodes.Callvirt) &&
                ci.Operand is MethodBase call && call.Name == "GetZDO" && call.DeclaringType == typeof(ZNetView));
        }
        catch { return false; }
    }

    /// <summary>
    /// True when the method calls nothing but op_Inequality, gameObject, name
    /// and StartsWith. Its only text must be the backpack proxy's name. It must
    /// store no field or argument and use no indirect call or jump. It must set
    /// its answer exactly once when setsAnswer is true, and never otherwise.
    /// </summary>
    internal static bool LooksLike(MethodInfo method, bool setsAnswer, out string diff)
    {
        diff = "";
        // Only these names may be called. Newobj counts as a call, so constructing any object
        // rejects the method.
        HashSet<string> allowed = ["op_Inequality", "get_gameObject", "get_name", "StartsWith"];
        List<string> usedStrings = [];
        int stores = 0;
        foreach (Instruction ci in IL.Read(method))
        {
            if (ci.Op == OpCodes.Call || ci.Op == OpCodes.Callvirt || ci.Op == OpCodes.Newobj)
            {
                MethodBase? call = ci.Operand as MethodBase;
                if (call is not null && allowed.Contains(call.Name))
                    continue;
                diff = $"calls {(call is not null ? $"{call.DeclaringType?.Name}.{call.Name}" : "something")}";
                return false;
            }
            if (ci.Op == OpCodes.Ldstr)
                usedStrings.Add((ci.Operand as string)!);
            else if (ci.Op == OpCodes.Stind_I1)
                stores++;
            else if (ci.Op == OpCodes.Stfld || ci.Op == OpCodes.Stsfld ||
                     ci.Op == OpCodes.Starg || ci.Op == OpCodes.Starg_S || ci.Op == OpCodes.Calli || ci.Op == OpCodes.Jmp)
            {
                diff = "does something else";
                return false;
            }
        }

        // Exactly one string load is allowed, and it must be the proxy's name. No string, or a
        // second one, fails.
        if (usedStrings.Count != 1 || usedStrings[0] != ProxyName)
        {
            diff = "compares other text";
            return false;
        }
        if (setsAnswer && stores != 1)
        {
            diff = "sets its answer differently";
            return false;
        }
        if (!setsAnswer && stores != 0)
        {
            diff = "sets an answer";
            return false;
        }
        return true;
    }
}
