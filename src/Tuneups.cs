/*
 * Adds two optional features on top of other mods' classes. TroughTakeOut uses Harmony to patch a
 * trough's Awake, Interact and hover text, so that Shift+E asks the game that owns the trough on
 * the network to empty it. That game consumes the food and queues it in s_out. Tick then reads the
 * trough's ZDO again after AnswerDelay and chooses, through Decide, whether to hand the food over,
 * put it back, or keep it in; Answer delivers the result by a routed RPC, or directly when the
 * asker is the owner itself. FavoriteReorder only holds an on/off state and asks PortalFavorites
 * to refresh whenever that state changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Tuneups
{
    /// <summary>
    /// "Take food out of troughs" (Valharvest). A Valharvest feeding trough holds
    /// up to 20 of one kind of food for the animals in its pen. With this on, Shift+E
    /// on a trough asks the game that runs the trough (a network object) to take all
    /// of its food out. That game checks the trough again a second later and hands
    /// the food over: what fits goes into the inventory, the rest drops at the
    /// player's feet. If another game wrote the trough meanwhile, the food stays in
    /// the trough or is put back, and the player gets a message to try again. The
    /// game that runs the trough needs Tuneups 1.1.0 or later; if it doesn't answer,
    /// the player gets a message saying so. Only switches on with Valharvest's trough
    /// as this was made for. Per player, switched while playing.
    /// </summary>
    internal static class TroughTakeOut
    {
        /// <summary>
        /// Used as the BepInEx config key together with the section name in Bind, so renaming it
        /// makes a player's saved value fall back to the default.
        /// </summary>
        internal const string Key = "Take food out of troughs";
        internal const string Description =
            "Shift+E on a Valharvest feeding trough takes all the food in it back out into your inventory, to put other food in or to have it back (the trough holds one kind of food at a time, up to 20). What doesn't fit in your inventory drops at your feet. The trough's hover text shows it while there's food in it: [Shift + E] Take out. A ward keeps people who aren't on it from doing it, as with a chest. The game that runs the trough takes the food out and hands it to you a second later, once it has checked that no other game wrote the trough back meanwhile (if one did, the food stays in the trough or is put back, and you get a message to try again), so nothing is lost or doubled when two players use it at once. Needs the player whose game runs the trough to have Tuneups 1.1.0 or later (their own setting doesn't matter); if their game doesn't answer you get a message saying so (try again: the trough may just have changed hands) and the food stays in. Only switches on with Valharvest's trough as this was made for (Valharvest 3.4.4, or code exactly like it, and only if Valharvest does nothing with Shift+E itself). Off: food stays in the trough until animals eat it, as before. Can be turned on and off while you play. Each player's own setting.";

        /// <summary>
        /// RPC name registered on every trough's ZNetView in AfterAwake; the asking game and the
        /// owning game must both use this exact string, or the request is never heard.
        /// </summary>
        internal const string Rpc = "sylero_Tuneups_TroughTake";
        /// <summary>
        /// Routed RPC name for the owner's answer; Listen registers it on the asking side, and
        /// Answer invokes it on the owning side.
        /// </summary>
        internal const string GiveRpc = "sylero_Tuneups_TroughGive";
        /// <summary>
        /// Seconds before NoAnswerYet reports silence. It is longer than AnswerDelay, so a normal
        /// answer that arrives one second later, plus network time, clears s_askedAt first.
        /// </summary>
        internal const float AnswerWait = 4f;
        /// <summary>
        /// Seconds between taking the food out and checking the trough again in Settle.
        /// </summary>
        internal const float AnswerDelay = 1f;
        internal static ConfigEntry<bool> Setting;
        /// <summary>
        /// Counts hand-overs this game made as the trough's owner; shown by Counts. KeptIn and
        /// PutBack count the two ways Settle holds the food back.
        /// </summary>
        internal static int Taken;
        internal static int KeptIn;
        internal static int PutBack;
        /// <summary>
        /// Set only after all three patches succeed, so the patches are applied at most once
        /// however often Apply runs.
        /// </summary>
        private static bool s_patched;
        /// <summary>
        /// The ZRoutedRpc that GiveRpc was last registered on. A different instance, as after
        /// joining another world, makes Listen register again.
        /// </summary>
        private static ZRoutedRpc s_listening;
        /// <summary>
        /// Time of the last request to another game; zero means no answer is awaited. Give clears
        /// it, and NoAnswerYet clears it after reporting.
        /// </summary>
        private static float s_askedAt;
        /// <summary>
        /// Human-readable summary of the pending request, used only in NoAnswerYet's log line.
        /// </summary>
        private static string s_asked = "";
        /// <summary>
        /// Caps info lines at 30 and warnings at 3 for the whole session, so a busy trough cannot
        /// flood the log.
        /// </summary>
        private static int s_logs;
        private static int s_errors;

        /// <summary>Something taken out of a trough in this game, waiting to be checked and handed over.</summary>
        private sealed class Out
        {
            /// <summary>
            /// The trough's network id, so Settle can find its data again even if the trough's view
            /// is gone by then.
            /// </summary>
            public ZDOID Id;
            /// <summary>
            /// Kept only to send VH_RefreshTrough to everyone when Settle writes the food back.
            /// </summary>
            public ZNetView View;
            public string Where;
            public string Item;
            public string Who;
            /// <summary>
            /// Trough position when asked; passed along in the answer so the receiver can drop food
            /// there when it has no player.
            /// </summary>
            public Vector3 At;
            public int Count;
            /// <summary>
            /// Session id of the asking game, the target of the routed answer.
            /// </summary>
            public long To;
            /// <summary>
            /// True when the owner asked itself; the answer is then given in place instead of sent
            /// over the network.
            /// </summary>
            public bool Local;
            /// <summary>
            /// Time.time at which Tick hands this entry to Settle.
            /// </summary>
            public float Due;
        }

        /// <summary>What the game that runs the trough does once it has checked the trough again: hand the food over, put it back into the trough (another game runs the trough now and it is seen empty), or keep it in (the trough holds what was taken out again).</summary>
        internal enum Outcome { Give, PutBack, Keep }
        /// <summary>
        /// Entries waiting for their Due time; filled by TakeOut on the owning game and emptied by
        /// Tick.
        /// </summary>
        private static readonly List<Out> s_out = new List<Out>();

        internal static bool Active { get; private set; }
        /// <summary>
        /// Short status text, for example "off: " plus the reason Find gave; Apply and its error
        /// path rewrite it.
        /// </summary>
        internal static string State = "off: not set up yet";

        // What happened so far, for the log.
        internal static string Counts()
        {
            // Joins only the nonzero parts; for example Taken 3 with one entry pending gives "
            // (this game took food out for a player 3 times, 1 being handed over)", and nothing at
            // all gives an empty string.
            List<string> parts = new List<string>();
            if (Taken > 0) parts.Add("this game took food out for a player " + Taken + " times");
            // KeptIn and PutBack are reported together, since for the player both mean the food
            // stayed in.
            if (KeptIn + PutBack > 0) parts.Add((KeptIn + PutBack) + " times kept in because another game wrote the trough meanwhile");
            if (s_out.Count > 0) parts.Add(s_out.Count + " being handed over");
            return parts.Count > 0 ? " (" + string.Join(", ", parts.ToArray()) + ")" : "";
        }

        internal static ConfigEntry<bool> Bind(ConfigFile config)
        {
            // Defaults to on; the value is read through Setting, and Apply receives it.
            Setting = config.Bind("11 - Valharvest troughs", Key, true, Description);
            return Setting;
        }

        /// <summary>Turns it on or off: on patches Valharvest's trough once (if it's as this was made for), so Shift+E on a trough takes its food out whenever this is switched on; affects all troughs at once.</summary>
        internal static void Apply(bool on)
        {
            try
            {
                // The first call does the checks and patching. Later calls only flip Active, so
                // turning the feature off leaves the patches and the AfterAwake registrations in
                // place.
                if (!s_patched)
                {
                    string why;
                    // If the trough's code does not match, nothing is patched and Active keeps its
                    // previous value (false at startup).
                    if (!Find(out why))
                    {
                        State = "off: " + why;
                        FileLog.Setup(TuneupsPlugin.Log, "Take food out of troughs not used: " + why + ".");
                        return;
                    }
                    Harmony harmony = TuneupsPlugin.Harmony;
                    try
                    {
                        // Postfix on Awake, so the trough's ZNetView exists before the RPC is
                        // registered on it.
                        harmony.Patch(ValharvestTrough.Awake, null, new HarmonyMethod(AccessTools.Method(typeof(TroughTakeOut), nameof(AfterAwake))));
                        // Prefix on Interact; it returns false to skip the trough's own Interact
                        // when it handles Shift+E.
                        harmony.Patch(ValharvestTrough.Interact, new HarmonyMethod(AccessTools.Method(typeof(TroughTakeOut), nameof(BeforeInteract))));
                        // Priority.Last runs this postfix after the others, so the Shift+E line is
                        // appended to the end of the finished hover text.
                        harmony.Patch(ValharvestTrough.Hover, null, new HarmonyMethod(AccessTools.Method(typeof(TroughTakeOut), nameof(AfterHover))) { priority = Priority.Last });
                    }
                    catch { Unpatch(); throw; }
                    s_patched = true;
                }
                Active = on;
                State = on ? "on" : "off: turned off in the settings";
                // When off, the log notes that incoming requests are still served, because the
                // per-trough RPC stays registered.
                FileLog.Setup(TuneupsPlugin.Log, "Take food out of troughs " + (on ? "on: Shift+E on a feeding trough takes its food out." : "off (this game still answers other players asking for a trough it runs)."));
            }
            catch (Exception e)
            {
                Active = false;
                State = "off: an error (" + e.Message + ")";
                TuneupsPlugin.Log?.LogWarning("Take food out of troughs: " + e.Message + "; troughs are as Valharvest makes them.");
            }
        }

        /// <summary>Checks, just before anything is patched, that Valharvest's feeding trough is a trough this was made for: its TryConsume writes the trough and calls an RPC, it keeps its food under the names this reads, and its Interact doesn't do anything with Shift+E itself.</summary>
        internal static bool Find(out string why)
        {
            // ValharvestTrough.Find fills why itself when it fails.
            if (!ValharvestTrough.Find(out why)) return false;
            bool writes = false;
            bool callsRpc = false;
            // Scans TryConsume's IL for calls to ZDO.Set and ZNetView.InvokeRPC. Settle copies
            // both steps when it puts food back, so both have to be present.
            foreach (CodeInstruction ci in ValharvestTrough.Code(ValharvestTrough.TryConsume))
            {
                MethodInfo m = ci.operand as MethodInfo;
                if (m != null && m.DeclaringType == typeof(ZDO) && m.Name == "Set") writes = true;
                if (m != null && m.DeclaringType == typeof(ZNetView) && m.Name == "InvokeRPC") callsRpc = true;
            }
            if (!writes || !callsRpc)
            {
                why = "Valharvest's trough uses up its food in a way this wasn't made for";
                return false;
            }
            HashSet<string> names = new HashSet<string>();
            // Collects every string literal loaded in the three methods, to confirm the ZDO keys
            // and the refresh RPC name that Settle hard-codes.
            foreach (MethodInfo m in new MethodInfo[] { ValharvestTrough.TryConsume, ValharvestTrough.GetItem, ValharvestTrough.GetAmount })
            {
                foreach (CodeInstruction ci in ValharvestTrough.Code(m))
                {
                    if (ci.opcode != OpCodes.Ldstr) continue;
                    string s = ci.operand as string;
                    if (s != null) names.Add(s);
                }
            }
            foreach (string name in new string[] { "vh_fill_item", "vh_fill_amount", "VH_RefreshTrough" })
            {
                if (!names.Contains(name))
                {
                    why = "Valharvest's trough keeps its food in a way this wasn't made for (" + name + ")";
                    return false;
                }
            }
            // If Interact read alt itself, the prefix would take Shift+E away from it, so the
            // feature stays off in that case.
            if (!IgnoresAlt(ValharvestTrough.Interact))
            {
                why = "Valharvest's trough does something with Shift+E itself (its Interact reads alt)";
                return false;
            }
            return true;
        }

        /// <summary>Whether a trough's Interact never looks at alt (the Shift key), going by its IL as <see cref="IL.Describe"/> lists it: any ldarg, ldarga or starg of that argument counts as looking at it.</summary>
        internal static bool IgnoresAlt(MethodInfo interact)
        {
            // Interact is expected to take (user, hold, alt); with fewer than three parameters alt
            // cannot be located, and the method counts as not ignoring it.
            ParameterInfo[] ps = interact != null ? interact.GetParameters() : null;
            if (ps == null || ps.Length < 3) return false;
            // alt is the third parameter: argument 2 on a static method, or 3 on an instance
            // method, where argument 0 is this.
            string altRead = (interact.IsStatic ? 2 : 3).ToString(CultureInfo.InvariantCulture);
            try
            {
                foreach (string line in IL.Describe(interact))
                {
                    string[] f = line.Split(' ');
                    // Only lines whose first field starts with IL_ are instruction lines; for
                    // example "IL_0005 ldarg.3" has the opcode in field 1.
                    if (f.Length < 2 || !f[0].StartsWith("IL_", StringComparison.Ordinal)) continue;
                    // The short form names the argument in the opcode itself; the long forms carry
                    // it as field 2, as in "IL_000a ldarg.s 3".
                    if (f[1] == "ldarg." + altRead) return false;
                    if (f.Length > 2 && f[2] == altRead && (f[1] == "ldarg.s" || f[1] == "ldarg" || f[1] == "ldarga.s" || f[1] == "ldarga" || f[1] == "starg.s" || f[1] == "starg")) return false;
                }
                return true;
            }
            catch
            {
                // If the IL cannot be read, the check fails closed and the feature stays off.
                return false;
            }
        }

        // Takes back the patches on a trough's Awake, Interact and hover text.
        private static void Unpatch()
        {
            // Each patched method is paired with its own patch method, so only Tuneups' patches
            // are removed, and each removal is tried on its own.
            foreach (KeyValuePair<MethodInfo, string> p in new KeyValuePair<MethodInfo, string>[] {
                new KeyValuePair<MethodInfo, string>(ValharvestTrough.Awake, nameof(AfterAwake)),
                new KeyValuePair<MethodInfo, string>(ValharvestTrough.Interact, nameof(BeforeInteract)),
                new KeyValuePair<MethodInfo, string>(ValharvestTrough.Hover, nameof(AfterHover)) })
            {
                try { if (p.Key != null) TuneupsPlugin.Harmony.Unpatch(p.Key, AccessTools.Method(typeof(TroughTakeOut), p.Value)); }
                catch { }
            }
        }

        /// <summary>Registers on each trough the call that asks the game that runs it to take its food out.</summary>
        private static void AfterAwake(MonoBehaviour __instance)
        {
            try
            {
                // Troughs without a valid view, such as ghost placement previews, get no RPC.
                ZNetView view = ValharvestTrough.View(__instance);
                if (view == null || !view.IsValid()) return;
                MonoBehaviour trough = __instance;
                // The lambda captures this trough. Every game registers it, whether the feature is
                // on or off, so any game can answer as owner.
                view.Register<string>(Rpc, delegate(long sender, string seen) { TakeOut(trough, sender, seen); });
            }
            catch (Exception e)
            {
                if (s_errors++ < 3) TuneupsPlugin.Log?.LogWarning("Take food out of troughs, setting up a trough: " + e.Message);
            }
        }

        /// <summary>Where Shift+E on a trough is: takes its food out instead of what Valharvest's Interact does with Shift+E, which (once a trough looks like this was made for) is nothing.</summary>
        private static bool BeforeInteract(MonoBehaviour __instance, Humanoid __0, bool __1, bool __2, ref bool __result)
        {
            // __1 is hold and __2 is alt: only a single press with Shift is handled, and
            // everything else goes on to the trough's own Interact.
            if (!Active || __1 || !__2 || __instance == null) return true;
            if (!Ask(__instance, __0)) return true;
            // Reports the interaction as handled; returning false makes Harmony skip the original
            // Interact.
            __result = true;
            return false;
        }

        /// <summary>How much to take out of a trough holding amount of item: all of it, or nothing if it's empty.</summary>
        internal static int ToTake(string item, int amount)
        {
            // An empty name with a positive amount, or a name with zero or less, both count as
            // empty; for example ("", 5) and ("X", 0) both give 0.
            return !string.IsNullOrEmpty(item) && amount > 0 ? amount : 0;
        }

        /// <summary>Asks the game that runs the trough to take out whatever's in it, taking the trough over first if no game runs it. False where Valharvest's own Interact should go on: not the local player, nothing in the trough, or no network yet.</summary>
        private static bool Ask(MonoBehaviour trough, Humanoid user)
        {
            try
            {
                Player player = user as Player;
                // Only the local player's own press is handled; another Humanoid falls through to
                // the trough's Interact.
                if (player == null || player != Player.m_localPlayer) return false;
                // Reports any earlier request that went unanswered before a new one replaces its
                // record.
                NoAnswerYet();
                string item = ValharvestTrough.Item(trough);
                int have = ValharvestTrough.Amount(trough);
                if (ToTake(item, have) <= 0) return false;
                // Outside the player's access, the interaction is still consumed, so the trough's
                // own Interact does not run, but nothing is asked.
                if (!PrivateArea.CheckAccess(trough.transform.position, 0f, true, false))
                {
                    if (s_logs++ < 30) TuneupsPlugin.Log?.LogInfo("Take food out of troughs: the trough at " + ValharvestTrough.Where(trough) + " is in a ward you're not on; nothing taken.");
                    return true;
                }
                ZNetView view = ValharvestTrough.View(trough);
                if (view == null || !view.IsValid()) return false;
                // The answer handler has to be registered before asking, or an answer that arrives
                // quickly would be missed.
                if (!Listen())
                {
                    if (s_errors++ < 3) TuneupsPlugin.Log?.LogWarning("Take food out of troughs: the game's network isn't ready; nothing taken.");
                    return false;
                }
                if (!view.HasOwner())
                {
                    // Claims a trough that no game owns, so that the request has a game to answer
                    // it.
                    view.ClaimOwnership();
                    if (s_logs++ < 30) TuneupsPlugin.Log?.LogInfo("Take food out of troughs: no game ran the trough at " + ValharvestTrough.Where(trough) + "; this game takes it over.");
                }
                bool mine = view.IsOwner();
                // Only a request to another game is timed; a request to this game is answered
                // within the same call chain.
                if (!mine)
                {
                    s_askedAt = Time.time;
                    // Built from what this game sees now; the owner may hold a different amount by
                    // the time it answers.
                    s_asked = have + " x " + item + " from the trough at " + ValharvestTrough.Where(trough);
                }
                // If it's this game's own trough, takes it out right away (nobody is
                // waiting on an answer then); another game's trough takes it out when
                // its game is asked, and its game sends back what came out.
                view.InvokeRPC(Rpc, new object[] { item });
                if (!mine && s_logs++ < 30) TuneupsPlugin.Log?.LogInfo("Take food out of troughs: asked the game that runs the trough at " + ValharvestTrough.Where(trough) + " (player " + view.GetZDO().GetOwner() + ") to take out " + have + " x " + item + ".");
                return true;
            }
            catch (Exception e)
            {
                if (s_errors++ < 3) TuneupsPlugin.Log?.LogWarning("Take food out of troughs: " + e.Message);
                return false;
            }
        }

        /// <summary>Registers, once per network, the call that hands this game the food another game took out for it; false while there's no network yet.</summary>
        private static bool Listen()
        {
            ZRoutedRpc r = ZRoutedRpc.instance;
            if (r == null) return false;
            if (ReferenceEquals(r, s_listening)) return true;
            try { r.Register<string, int, Vector3>(GiveRpc, delegate(long sender, string item, int count, Vector3 at) { OnGive(sender, item, count, at); }); }
            catch (ArgumentException) { /* already registered to it */ }
            s_listening = r;
            return true;
        }

        /// <summary>On the game that runs the trough: takes its food out for whoever asked, if the trough is still there, still run by this game, not empty, and the asker is still on the player list; what was taken out is handed over a second later, after checking the trough again. Anything else is answered with nothing.</summary>
        private static void TakeOut(MonoBehaviour trough, long sender, string seen)
        {
            // Who asked and where the trough was, for the answer even if the
            // trough is gone.
            bool same = false;
            Vector3 was = Vector3.zero;
            try
            {
                // The owner answering its own request is told apart from other players by
                // comparing the sender with this game's session id.
                same = sender == ZDOMan.GetSessionID();
                string who = same ? "you" : "player " + sender;
                // The position is taken before the view check, so even a failed answer carries a
                // location.
                if (trough != null) was = trough.transform.position;
                ZNetView view = ValharvestTrough.View(trough);
                if (trough == null || view == null || !view.IsValid())
                {
                    if (s_logs++ < 30) TuneupsPlugin.Log?.LogInfo("Take food out of troughs: " + who + " asked for a trough that is no longer there; nothing taken.");
                    Answer(sender, same, "", 0, was);
                    return;
                }
                // Ownership can move between the request and its arrival; only the owner writes
                // the trough.
                if (!view.IsOwner())
                {
                    if (s_logs++ < 30) TuneupsPlugin.Log?.LogInfo("Take food out of troughs: " + who + " asked for the trough at " + ValharvestTrough.Where(trough) + ", but another game runs it now; nothing taken.");
                    Answer(sender, same, "", 0, was);
                    return;
                }
                string item = ValharvestTrough.Item(trough);
                // Takes the whole amount the owner holds now, not what the asker saw.
                int count = ToTake(item, ValharvestTrough.Amount(trough));
                if (count <= 0)
                {
                    if (s_logs++ < 30) TuneupsPlugin.Log?.LogInfo("Take food out of troughs: " + who + " asked for " + seen + " from the trough at " + ValharvestTrough.Where(trough) + ", but it's empty now.");
                    Answer(sender, same, "", 0, was);
                    return;
                }
                // Only other players are checked against the player list; the owner never checks
                // itself.
                if (!same && !StillHere(sender))
                {
                    // Nothing is taken out for a player who isn't on this game's
                    // player list.
                    if (s_logs++ < 30) TuneupsPlugin.Log?.LogInfo("Take food out of troughs: " + who + " asked for the trough at " + ValharvestTrough.Where(trough) + ", but isn't on this game's player list (left, or only just joined); the food stays in it.");
                    Answer(sender, same, "", 0, was);
                    return;
                }
                // Checks the item before removing anything, so food whose item cannot be given is
                // left in the trough.
                GameObject drop = ValharvestTrough.Prefab(item);
                if (drop == null || drop.GetComponent<ItemDrop>() == null)
                {
                    if (s_errors++ < 3) TuneupsPlugin.Log?.LogWarning("Take food out of troughs: there is no item called " + item + "; left in the trough at " + ValharvestTrough.Where(trough) + ".");
                    Answer(sender, same, "", 0, was);
                    return;
                }
                // Another game's food can only be handed over with the network there.
                if (!same && ZRoutedRpc.instance == null) return;
                // Consumes through the trough's own TryConsume, so its own writes and RPC run as
                // they do when animals eat.
                if (!(bool)ValharvestTrough.TryConsume.Invoke(trough, new object[] { count }))
                {
                    if (s_logs++ < 30) TuneupsPlugin.Log?.LogInfo("Take food out of troughs: Valharvest wouldn't take " + count + " x " + item + " out of the trough at " + ValharvestTrough.Where(trough) + "; nothing taken.");
                    Answer(sender, same, "", 0, was);
                    return;
                }
                // The food isn't given away yet: another game may have written this
                // trough since (the trough changed hands), so it's checked again a
                // second later, and what was taken is kept in the trough if it did.
                s_out.Add(new Out { Id = view.GetZDO().m_uid, View = view, Where = ValharvestTrough.Where(trough), Item = item, Who = who, At = was, Count = count, To = sender, Local = same, Due = Time.time + AnswerDelay });
                if (s_logs++ < 30) TuneupsPlugin.Log?.LogInfo("Take food out of troughs: " + count + " x " + item + " taken out of the trough at " + ValharvestTrough.Where(trough) + " for " + who + " (this game runs the trough); handed over in " + AnswerDelay.ToString("0", CultureInfo.InvariantCulture) + " s if no other game writes the trough back meanwhile.");
            }
            catch (Exception e)
            {
                if (s_errors++ < 3) TuneupsPlugin.Log?.LogWarning("Take food out of troughs, taking it out: " + e.Message);
                // Still tries to send an empty answer, so the asker's pending state clears instead
                // of waiting for the timeout.
                try { Answer(sender, same, "", 0, was); }
                catch { }
            }
        }

        /// <summary>Sends the answer back to who asked: straight to this game when it asked itself, over the network otherwise.</summary>
        private static void Answer(long to, bool local, string item, int count, Vector3 at)
        {
            // A local answer runs Give directly, with no network round trip.
            if (local) Give(item, count, at, "this game runs the trough");
            else { ZRoutedRpc.instance?.InvokeRoutedRPC(to, GiveRpc, new object[] { item ?? "", count, at }); FileLog.Answer(); }
        }

        /// <summary>Hears the answer from the game that runs the trough and hands what came out to this game.</summary>
        private static void OnGive(long sender, string item, int count, Vector3 at)
        {
            // Registered by Listen on the routed RPC; sender is the owning game's session id and
            // appears only in the log text.
            Give(item, count, at, "from the game that runs it, player " + sender);
        }

        /// <summary>Puts what came out of a trough into the local player's inventory, stack by stack; what doesn't fit is dropped at the player's feet. Nothing or an unknown item only gets a message or a log line.</summary>
        private static void Give(string item, int count, Vector3 at, string from)
        {
            // Any answer, including an empty one, ends the wait that NoAnswerYet watches.
            s_askedAt = 0f;
            try
            {
                Player player = Player.m_localPlayer;
                // Only x and z are shown, rounded to whole units, as a map-style position in the
                // log.
                string where = "(" + at.x.ToString("0", CultureInfo.InvariantCulture) + ", " + at.z.ToString("0", CultureInfo.InvariantCulture) + ")";
                if (count <= 0 || string.IsNullOrEmpty(item))
                {
                    // An empty answer covers every refusal TakeOut and Settle send, so the message
                    // lists the possible causes together.
                    if (player != null) player.Message(MessageHud.MessageType.Center, "Nothing came out of the trough: it's empty, someone just took it, or another game took it over (try again)");
                    if (s_logs++ < 30) TuneupsPlugin.Log?.LogInfo("Take food out of troughs: nothing came out of the trough at " + where + " (" + from + ").");
                    return;
                }
                GameObject prefab = ValharvestTrough.Prefab(item);
                ItemDrop info = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // The receiving game looks the item up by name itself; if it has no such item, the
                // food is reported lost, because the owner has already removed it.
                if (info == null || info.m_itemData == null || info.m_itemData.m_shared == null)
                {
                    if (s_errors++ < 3) TuneupsPlugin.Log?.LogWarning("Take food out of troughs: " + count + " x " + item + " came out of the trough at " + where + ", but this game has no such item; it's lost.");
                    return;
                }
                // A template stack of one, carrying the prefab and the current world level; PutIn
                // and DropItem copy it to the sizes they need.
                ItemDrop.ItemData one = info.m_itemData.Clone();
                one.m_dropPrefab = prefab;
                one.m_stack = 1;
                one.m_worldLevel = Game.m_worldLevel;
                // With no local player, nothing can be added, so the whole count is treated as
                // overflow.
                int over = player != null ? PutIn(player.GetInventory(), one, count) : count;
                if (over > 0)
                {
                    // Drops about one unit ahead of and above the player; with no player, one unit
                    // above the trough position.
                    Vector3 to = player != null ? player.transform.position + player.transform.forward + player.transform.up : at + Vector3.up;
                    Quaternion turn = player != null ? player.transform.rotation : Quaternion.identity;
                    // Overflow is dropped in stack-size pieces; for example 45 with a stack size
                    // of 20 drops 20, 20 and 5.
                    foreach (int stack in Stacks(over, one.m_shared.m_maxStackSize)) ItemDrop.DropItem(one, stack, to, turn);
                }
                if (player != null)
                {
                    Sprite icon = null;
                    try { icon = one.GetIcon(); } catch { }
                    // Reports only what went into the inventory, with the same $msg_added text and
                    // icon as a normal pickup.
                    if (count - over > 0) player.Message(MessageHud.MessageType.TopLeft, "$msg_added " + one.m_shared.m_name, count - over, icon);
                    if (over > 0) player.Message(MessageHud.MessageType.Center, over + " didn't fit in your inventory and dropped at your feet");
                }
                if (s_logs++ < 30) TuneupsPlugin.Log?.LogInfo("Take food out of troughs: got " + count + " x " + item + " from the trough at " + where + " (" + from + "): " + (count - over) + " into your inventory, " + over + " dropped at your feet.");
            }
            catch (Exception e)
            {
                if (s_errors++ < 3) TuneupsPlugin.Log?.LogWarning("Take food out of troughs, receiving " + count + " x " + item + ": " + e.Message);
            }
        }

        /// <summary>Puts count of one into an inventory, a stack at a time no bigger than the item's stack size. Returns how many it didn't find room for (zero when it all fitted).</summary>
        internal static int PutIn(Inventory inv, ItemDrop.ItemData one, int count)
        {
            // Without an inventory or item data, everything counts as not fitting; negative counts
            // are treated as zero.
            if (inv == null || one == null || one.m_shared == null) return Math.Max(0, count);
            int left = Math.Max(0, count);
            foreach (int stack in Stacks(left, one.m_shared.m_maxStackSize))
            {
                // Each stack gets its own clone, so the template keeps a stack of one.
                ItemDrop.ItemData bit = one.Clone();
                bit.m_stack = stack;
                // A successful add counts the whole stack as placed; for example 45 with a stack
                // size of 20 and enough room returns 0.
                if (inv.AddItem(bit)) left -= stack;
                else { left -= stack - Mathf.Clamp(bit.m_stack, 0, stack); break; }
            }
            return left;
        }

        /// <summary>The stacks food comes out of a trough as: how much left of it, so many as one inventory cell of the item holds, until it's all out again.</summary>
        internal static IEnumerable<int> Stacks(int count, int maxStack)
        {
            // A stack size below 1 is treated as 1, which keeps the loop finite; a count of 0 or
            // less yields nothing.
            int max = Math.Max(1, maxStack);
            for (int left = count; left > 0; left -= max) yield return Math.Min(left, max);
        }

        /// <summary>Tells the player once, some seconds after asking, that the game that runs the trough didn't answer.</summary>
        private static void NoAnswerYet()
        {
            // Checked only when the player next uses or hovers over a trough, not on a timer; it
            // fires once AnswerWait seconds have passed since the request.
            if (s_askedAt <= 0f || Time.time - s_askedAt < AnswerWait) return;
            s_askedAt = 0f;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "The game that runs the trough didn't answer: it may need Tuneups 1.1.0 or later, or the trough just changed hands; try again");
            TuneupsPlugin.Log?.LogInfo("Take food out of troughs: no answer after " + AnswerWait.ToString("0", CultureInfo.InvariantCulture) + " s to taking out " + s_asked + "; the game that runs the trough may need Tuneups 1.1.0 or later, or the trough just changed hands. Nothing was handed over (if that game answers later, the food still comes).");
        }

        /// <summary>Adds the Shift+E line to a trough's hover text while there's food in it.</summary>
        private static void AfterHover(MonoBehaviour __instance, ref string __result)
        {
            // An empty hover result means the trough shows nothing, so no line is added to it.
            if (!Active || string.IsNullOrEmpty(__result) || __instance == null) return;
            try
            {
                // Hovering is another point where an earlier silence gets reported.
                NoAnswerYet();
                string item = ValharvestTrough.Item(__instance);
                if (ToTake(item, ValharvestTrough.Amount(__instance)) <= 0) return;
                // The placeholders are localized to the bound key names, and the item's shared
                // name is localized in the same call.
                string line = "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Take out " + ValharvestTrough.SharedName(item);
                __result = __result + (Localization.instance != null ? Localization.instance.Localize(line) : line);
            }
            catch (Exception e)
            {
                if (s_errors++ < 3) TuneupsPlugin.Log?.LogWarning("Take food out of troughs, hover: " + e.Message);
            }
        }

        /// <summary>Checks again and hands over, or keeps in, whatever was taken out of a trough and is due.</summary>
        internal static void Tick()
        {
            if (s_out.Count == 0) return;
            float now = Time.time;
            // Only due entries leave; RemoveAt(i--) keeps the index on the element that moved into
            // the removed slot.
            for (int i = 0; i < s_out.Count; i++)
            {
                if (now < s_out[i].Due) continue;
                Out o = s_out[i];
                s_out.RemoveAt(i--);
                Settle(o);
            }
        }

        /// <summary>What to do with what was taken out, given the trough now: gone, or holding other food or another amount of it, or emptied while this game still runs it: hand it over; seen empty while another game runs it: put it back; holding just what was taken out again: keep it in.</summary>
        internal static Outcome Decide(bool found, bool mine, string itemNow, int amountNow, string taken, int takenCount)
        {
            // A trough that no longer exists cannot take food back, so the food is handed over.
            if (!found) return Outcome.Give;
            // If this game still owns the trough, it emptied it itself; if another game owns it
            // and sees it empty, the food is written back into it.
            if (string.IsNullOrEmpty(itemNow) || amountNow <= 0) return mine ? Outcome.Give : Outcome.PutBack;
            // An exact match, for example 12 x Carrot taken and 12 x Carrot now, means another
            // game wrote back the old contents, so the food is kept in the trough. Any other
            // contents, such as 5 x Carrot, mean someone filled it since, so the food is handed
            // over.
            return itemNow == taken && amountNow == takenCount ? Outcome.Keep : Outcome.Give;
        }

        private static void Settle(Out o)
        {
            Outcome outcome = Outcome.Give;
            ZDO z = null;
            string now = "";
            int count = 0;
            try
            {
                // Looked up by id rather than through the trough's view, which may be gone by now.
                z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(o.Id) : null;
                bool alive = z != null && z.IsValid();
                if (alive)
                {
                    // Same keys that Find confirmed in the trough's code.
                    now = z.GetString("vh_fill_item", "");
                    count = z.GetInt("vh_fill_amount", 0);
                }
                outcome = Decide(alive, alive && z.IsOwner(), now, count, o.Item, o.Count);
                if (outcome == Outcome.PutBack)
                {
                    // Takes ownership before writing, so this game's copy of the contents is the
                    // one that spreads.
                    z.SetOwner(ZDOMan.GetSessionID());
                    z.Set("vh_fill_item", o.Item);
                    z.Set("vh_fill_amount", o.Count);
                    // Sends the refresh to everyone so every game updates the trough's look from
                    // the restored values.
                    if (o.View != null && o.View.IsValid()) o.View.InvokeRPC(ZNetView.Everybody, "VH_RefreshTrough");
                }
            }
            catch (Exception e)
            {
                if (s_errors++ < 3) TuneupsPlugin.Log?.LogWarning("Take food out of troughs, checking the trough at " + o.Where + ": " + e.Message + "; " + o.Count + " x " + o.Item + " handed over.");
                // If the check itself fails, the food is handed over rather than held, since it is
                // already out of the trough.
                outcome = Outcome.Give;
            }
            if (outcome == Outcome.Give)
            {
                Taken++;
                // The suffix says whether the trough was gone or has been filled again since.
                if (s_logs++ < 30) TuneupsPlugin.Log?.LogInfo("Take food out of troughs: " + o.Count + " x " + o.Item + " from the trough at " + o.Where + " handed to " + o.Who + (z == null ? " (the trough is gone)" : (now.Length > 0 && count > 0 ? " (someone has put " + count + " x " + now + " in since)" : "")) + ".");
                Answer(o.To, o.Local, o.Item, o.Count, o.At);
                return;
            }
            if (outcome == Outcome.PutBack)
            {
                PutBack++;
                TuneupsPlugin.Log?.LogInfo("Take food out of troughs: another game took the trough at " + o.Where + " over while " + o.Count + " x " + o.Item + " was being taken out for " + o.Who + "; put back in, nothing handed over (try again).");
            }
            else
            {
                KeptIn++;
                TuneupsPlugin.Log?.LogInfo("Take food out of troughs: the trough at " + o.Where + " holds " + count + " x " + (string.IsNullOrEmpty(now) ? "food" : now) + " again (another game wrote it back from before it was emptied); the " + o.Count + " taken out for " + o.Who + " are in it, nothing handed over.");
            }
            // Keep and PutBack both answer with nothing, which gives the asker the "try again"
            // message.
            Answer(o.To, o.Local, "", 0, o.At);
        }

        /// <summary>Whether the player who asked is still on this game's player list; with no list, or an empty one, anyone counts as here.</summary>
        private static bool StillHere(long sender)
        {
            ZNet net = ZNet.instance;
            List<ZNet.PlayerInfo> here = net != null ? net.GetPlayerList() : null;
            // With no list available, nobody is refused.
            if (here == null || here.Count == 0) return true;
            foreach (ZNet.PlayerInfo p in here)
            {
                // Matches the asking session id against each entry's m_characterID.UserID.
                if (p.m_characterID.UserID == sender) return true;
            }
            return false;
        }
    }

    /// <summary>"Reorder portal favorites" (TargetPortal). TargetPortal shows the portals a player keeps as favorites on the left side of the big map, in the order they were added. With this on, a favorite can be dragged up or down that list and the new order is kept with the character. Only switches on with TargetPortal's favorites list as this was made for. Off: the list stays in TargetPortal's order, as before. Can be turned on and off while you play. Each player's own setting.</summary>
    internal static class FavoriteReorder
    {
        internal const string Key = "Reorder portal favorites";
        internal const string Description =
            "TargetPortal keeps a list of favorite portals on the left side of the big map. You add a portal to it by right-clicking the portal on the map (the map that opens when you walk into a portal, or the normal map with the portal icons shown, key P), and take it off again by right-clicking it once more, or by right-clicking its icon in the list. TargetPortal shows the list in the order you added the portals and has no way to change that. With this on, you can drag a favorite up or down the list with the left mouse button and let go where you want it; the new order is kept with your character, the same way and in the same place TargetPortal keeps the list, so it stays after you log out (favorites that aren't in the list right now, such as portals in another world, keep their places). Dragging never takes you through the portal and never moves or clicks the map behind the list; a plain click on the icon takes you there as before. Only favorites move (the other portals the Biomes view adds stay in name order). With Group portals by biome on, a favorite moves only among the favorites of its own biome: dragged past its biome's heading it stays first or last in its biome, and the favorites of the other biomes keep their places. Only switches on with TargetPortal's favorites list as this was made for (TargetPortal 1.2.7, or code exactly like it). Off: the list stays in the order you added the portals, as before. Can be turned on and off while you play. Each player's own setting.";

        internal static ConfigEntry<bool> Setting;
        internal static bool Active { get; private set; }
        internal static string State = "off: not set up yet";

        internal static ConfigEntry<bool> Bind(ConfigFile config)
        {
            // Has its own config section, separate from the trough feature; defaults to on.
            Setting = config.Bind("12 - TargetPortal favorites", Key, true, Description);
            return Setting;
        }

        /// <summary>Turns it on or off: on takes over TargetPortal's favorites list, so a favorite can be dragged up or down and the new order kept; affects all favorites at once.</summary>
        internal static void Apply(bool on)
        {
            try
            {
                // Turning off needs no checks; Refresh redraws the list in TargetPortal's order.
                if (!on)
                {
                    Active = false;
                    State = "off: turned off in the settings";
                    PortalFavorites.Refresh();
                    return;
                }
                string why;
                // Ready is checked each time the feature is turned on, not only once, so a failure
                // is reported again on every attempt.
                if (!PortalFavorites.Ready(out why))
                {
                    Active = false;
                    State = "off: " + why;
                    FileLog.Setup(TuneupsPlugin.Log, "Reorder portal favorites not used: " + why + ".");
                    return;
                }
                Active = true;
                State = "on";
                // Redraws the list at once so the kept order shows without waiting for the next
                // change.
                PortalFavorites.Refresh();
                FileLog.Setup(TuneupsPlugin.Log, "Reorder portal favorites on: drag a favorite up or down in TargetPortal's list on the map.");
            }
            catch (Exception e)
            {
                Active = false;
                State = "off: an error (" + e.Message + ")";
                TuneupsPlugin.Log?.LogWarning("Reorder portal favorites: " + e.Message + "; TargetPortal's list is as TargetPortal makes it.");
            }
        }

        /// <summary>Switches it off while playing, leaving TargetPortal's list as TargetPortal makes it.</summary>
        internal static void Stop(string why)
        {
            // Does nothing if already off, so repeated failures log only once until Apply turns it
            // on again.
            if (!Active) return;
            Active = false;
            State = "off: " + why;
            TuneupsPlugin.Log?.LogWarning("Reorder portal favorites switched off: " + why + "; TargetPortal's list is as TargetPortal makes it.");
            PortalFavorites.Refresh();
        }
    }
}
