using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Tuneups
{
    /// <summary>
    /// Console command noclip (a cheat command, devcommands on): fly through walls, rock and the
    /// ground. Noclip is the game's debug fly without the collisions: Player.IsDebugFlying and
    /// Player.InDebugFlyMode say yes for the noclipping player, and the player's capsule collider
    /// is turned off. Water, tar, a ship and an area's own light you are in are left first, as the
    /// game does when you step out. While noclip is on, the game's lift back out from under the
    /// ground is skipped, and anything else moving you or turning your collider back on is logged.
    /// Noclip again turns it off: the collider comes back on and, if you stand inside something,
    /// you are moved up to the nearest open spot; else the game's own checks take over.
    /// </summary>
    internal static class NoClip
    {
        internal const string Name = "noclip";
        internal const string Usage = "noclip [on | off | speed]";
        internal const string Help = "[on | off | speed] - Tuneups: fly through walls, rock and the ground (the game's fly without collisions), unnoticed by creatures, spawners and raids (a setting); noclip again lands. A number sets the fly speed, as fly does.";

        /// how long after noclip ends the landing is watched (the fall height is kept at the
        /// current height until you touch ground, water, sit down or die).
        internal const float LandingSeconds = 30f;
        /// <summary>
        /// This is the most Climb rises above the feet before it gives up.
        /// </summary>
        internal const float MostClimb = 500f;
        /// <summary>
        /// This is the rise per try while the body does not fit but the feet are not inside solid
        /// geometry.
        /// </summary>
        internal const float ClimbStep = 0.25f;

        private static Terminal.ConsoleCommand s_command;
        private static Player s_player;
        private static float s_since;
        private static Vector3 s_from;
        private static Vector3 s_lastPos;
        private static bool s_hasLast;
        private static bool s_toldUnder;
        private static int s_underSkips;
        private static int s_pushes;           // something moved you while noclip was on
        private static int s_recollided;       // something turned your collisions on while noclip was on
        private static float s_checkCounters;  // when your submerge counts are verified, while noclip is on
        private static Player s_landing;
        private static float s_landingStart;
        private static float s_landingFrom;
        private static int s_logs;
        private static int s_pushLogs;
        private static int s_underLogs;
        private static int s_landLogs;
        private static int s_errors;
        private static int s_mask;

        private static Harmony s_harmony;
        private static readonly List<KeyValuePair<MethodBase, MethodInfo>> s_patched = new List<KeyValuePair<MethodBase, MethodInfo>>();

        private static MethodInfo s_waterExit;        // WaterVolume.OnTriggerExit, to leave the water
        private static MethodInfo s_tarExit;
        private static MethodInfo s_shipExit;
        private static MethodInfo s_zoneExit;
        private static FieldInfo s_waterIn;
        private static FieldInfo s_tarIn;
        private static FieldInfo s_shipPlayers;
        private static FieldInfo s_currentShips;
        private static FieldInfo s_zone;
        private static MethodInfo s_otherNoClip;      // Server Devcommands' noclip (its fly), if its FlyFeatures is there
        private static bool s_otherLooked;            //   "   asked for yet?
        private static string s_what;                 // what the character was found inside, for the messages

        internal static bool On { get; private set; }

        private static readonly AccessTools.FieldRef<Character, CapsuleCollider> ColliderOf = Ref<CapsuleCollider>("m_collider");
        private static readonly AccessTools.FieldRef<Character, Rigidbody> BodyOf = Ref<Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, float> MaxAirOf = Ref<float>("m_maxAirAltitude");
        private static readonly AccessTools.FieldRef<Character, float> GroundTouchOf = Ref<float>("m_lastGroundTouch");
        private static readonly AccessTools.FieldRef<Character, int[]> LiquidsOf = Ref<int[]>("m_liquids");

        private static AccessTools.FieldRef<Character, T> Ref<T>(string name)
        {
            // A field that is missing gives null instead of an exception. Only the collider, body
            // and fall-height refs are required (checked in Apply). The ground-touch and liquid
            // refs are checked wherever they are used.
            try { return AccessTools.FieldRefAccess<Character, T>(name); } catch { return null; }
        }

        /// one line on whether you are in noclip, for the log and status.
        internal static string Status()
        {
            if (s_command == null) return State;
            if (!On) return "added (off now)";
            return "added (on now, "
                + (Time.time - s_since).ToString("0", CultureInfo.InvariantCulture) + " s"
                + (s_pushes > 0 ? $", moved by something else {s_pushes} times" : "")
                + ")";
        }

        internal static void Apply(bool add)
        {
            try
            {
                if (add)
                {
                    if (s_command != null) return;
                    // Without these three fields noclip cannot run, so neither the command nor the
                    // patches are added.
                    if (ColliderOf == null || BodyOf == null || MaxAirOf == null)
                    {
                        State = "not added: the game's character code isn't the one this was made for";
                        TuneupsPlugin.Log?.LogWarning("Console command noclip not added: the game's character code isn't the one this was made for.");
                        return;
                    }
                    // A mismatch in the game's methods throws here. The catch below then removes
                    // anything partly patched and records the error as the state.
                    TryPatch(TuneupsPlugin.Harmony);
                    string reason;
                    s_command = ConsoleCommands.Add(Name, Help, Run, null, out reason);
                    if (s_command == null)
                    {
                        // The command could not be added, so the patches are removed as well and
                        // nothing is left half installed.
                        Unpatch();
                        State = "not added: " + reason;
                        TuneupsPlugin.Log?.LogWarning("Console command noclip not added: " + reason + ".");
                        return;
                    }
                    State = "added";
                    FileLog.Setup(TuneupsPlugin.Log, "Console command noclip added (a cheat command: needs devcommands on): noclip [on | off | speed].");
                }
                else
                {
                    // Noclip is ended properly before the command goes, so the collider comes back
                    // on.
                    if (On) { string unused; TurnOff("the noclip command was turned off in the settings", out unused); }
                    ConsoleCommands.Remove(Name, s_command);
                    bool removed = s_command != null;
                    s_command = null;
                    Unpatch();
                    State = "not added: turned off in the settings";
                    if (removed) FileLog.Setup(TuneupsPlugin.Log, "Console command noclip removed (turned off in the settings).");
                }
            }
            catch (Exception e)
            {
                TuneupsPlugin.Log?.LogWarning("Console command noclip: " + e.Message + "; it isn't there.");
                try { ConsoleCommands.Remove(Name, s_command); } catch { }
                s_command = null;
                try { Unpatch(); } catch { }
                State = "not added: an error (" + e.Message + ")";
            }
        }

        /// the game's two fly checks on the player (postfixes) and its check for having fallen
        /// under the ground (a prefix). Only when the game's code has the expected shapes
        /// (checked up front).
        internal static void TryPatch(Harmony h)
        {
            // Patches are applied once. A second Apply(true) does nothing while patches are
            // recorded.
            if (s_patched.Count > 0) return;
            MethodInfo fly = AccessTools.DeclaredMethod(typeof(Player), "IsDebugFlying", Type.EmptyTypes);
            MethodInfo dbg = AccessTools.DeclaredMethod(typeof(Player), "InDebugFlyMode", Type.EmptyTypes);
            MethodInfo under = AccessTools.DeclaredMethod(typeof(Character), "UnderWorldCheck", new[] { typeof(float) });
            if (fly == null || dbg == null || under == null
                || fly.ReturnType != typeof(bool) || dbg.ReturnType != typeof(bool))
                throw new Exception("the game's fly code isn't the one this was made for");
            s_harmony = h;
            // These run after other postfixes, so the forced true is the final result for the
            // noclipping player.
            Patch(h, fly, "AfterIsDebugFlying", prefix: false, postfix: true, priority: Priority.Last);
            Patch(h, dbg, "AfterInDebugFlyMode", prefix: false, postfix: true, priority: Priority.Last);
            // This runs before other prefixes on the under-ground check.
            Patch(h, under, "BeforeUnderWorldCheck", prefix: true, postfix: false, priority: Priority.First);
        }

        private static void Patch(Harmony h, MethodBase original, string name, bool prefix = false, bool postfix = false, int priority = -1)
        {
            MethodInfo patch = AccessTools.Method(typeof(NoClip), name);
            // The pair is recorded before patching, so Unpatch also tries to remove a patch whose
            // application threw.
            s_patched.Add(new KeyValuePair<MethodBase, MethodInfo>(original, patch));
            HarmonyMethod patchMethod = new HarmonyMethod(patch);
            // A priority of -1 leaves Harmony's default priority.
            if (priority >= 0) patchMethod.priority = priority;
            h.Patch(original, prefix ? patchMethod : null, postfix ? patchMethod : null);
        }

        private static void Unpatch()
        {
            // Patches are removed in reverse order of application. One failure is logged and does
            // not stop the rest.
            for (int i = s_patched.Count - 1; i >= 0; i--)
            {
                try { s_harmony?.Unpatch(s_patched[i].Key, s_patched[i].Value); }
                catch (Exception e) { TuneupsPlugin.Log?.LogWarning("noclip: removing a patch failed: " + e.Message); }
            }
            s_patched.Clear();
        }

        /// the game's own fly states (the debug mover and the camera): yes for the noclipping
        /// player, so the game's fly moves you with the fly keys.
        internal static void AfterIsDebugFlying(Player __instance, ref bool __result)
        {
            if (On && __instance == s_player) __result = true;
        }

        internal static void AfterInDebugFlyMode(Player __instance, ref bool __result)
        {
            if (On && __instance == s_player) __result = true;
        }

        /// the player's own check for having fallen under the terrain (Character.UnderWorldCheck):
        /// while noclip is on and it is you, it skips its own lift back to the surface. Told once.
        internal static bool BeforeUnderWorldCheck(Character __instance)
        {
            // Every other character, and this player while noclip is off, runs the original check.
            if (!On || __instance != s_player) return true;
            if (!s_toldUnder)
            {
                try
                {
                    Vector3 pos = __instance.transform.position;
                    float ground;
                    // The message is only noted when the player is more than 1 m under the ground
                    // height. Until then it is checked again on every call.
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out ground) && pos.y < ground - 1f)
                    {
                        s_toldUnder = true;
                        s_underSkips++;
                        if (s_underLogs++ < 10)
                            TuneupsPlugin.Log?.LogInfo("noclip: you are " + Metres(ground - pos.y)
                                + " under the ground at " + DevCommands.Where(pos)
                                + "; the game's lift back to the surface is skipped while noclip is on.");
                    }
                }
                catch { s_toldUnder = true; }
            }
            // While noclip is on for this player, the original check is always skipped.
            return false;
        }

        private static string Metres(float m) => DevCommands.Metres(m);

        /// "on", "off", a speed (fly speed, the fly command's, 1 to 1000) or nothing to toggle.
        internal static bool Parse(string[] args, bool on, out bool want, out int speed, out string error)
        {
            // With no word after the command, the result is the opposite of the current state (a
            // toggle).
            want = !on;
            speed = 0;
            error = null;
            // args[0] is the command name itself, so fewer than two words means there is no
            // argument.
            if (args == null || args.Length < 2) return true;
            if (args.Length > 2) { error = "too many words"; return false; }
            string t = (args[1] ?? "").Trim().ToLowerInvariant();
            if (t == "on") { want = true; return true; }
            if (t == "off") { want = false; return true; }
            int v;
            // Only whole numbers from 1 to 1000 count as speeds. 0, negative numbers and decimals
            // are errors.
            if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v > 0 && v <= 1000)
            {
                speed = v;
                return true;
            }
            error = "'" + args[1] + "' isn't on, off or a speed (1 to 1000)";
            return false;
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            try
            {
                Terminal term = args == null ? null : args.Context;
                Player p = Player.m_localPlayer;
                bool want;
                int newSpeed;
                string why;
                if (!Parse(args == null ? null : args.Args, On, out want, out newSpeed, out why))
                {
                    term?.AddString("noclip: " + why + ". Usage: noclip [on | off | speed]");
                    return;
                }
                if (p == null)
                {
                    term?.AddString("noclip: no character (load a world first).");
                    return;
                }
                if (newSpeed > 0)
                {
                    // The speed is applied even when on or off does not change. It is the game's
                    // shared fly speed.
                    Character.m_debugFlySpeed = newSpeed;
                    if (want == On) term?.AddString("noclip: fly speed " + newSpeed + ".");
                }
                if (want == On)
                {
                    // The "already" message is shown only when no speed was given, so a speed-only
                    // command is not also told it is already on.
                    if (newSpeed == 0) term?.AddString("noclip is already " + (On ? "on" : "off") + ".");
                    return;
                }
                string message;
                bool changed = want ? TurnOn(p, out message) : TurnOff("you turned it off", out message);
                term?.AddString(message);
                // The HUD message appears only when the state really changed. TurnOn returns false
                // when it refuses.
                if (changed)
                {
                    try { p.Message(MessageHud.MessageType.TopLeft, On ? "Noclip on" : "Noclip off"); } catch { }
                }
            }
            catch (Exception e)
            {
                if (args != null) args.Context?.AddString("noclip: " + e.Message);
                TuneupsPlugin.Log?.LogWarning("noclip: " + e);
            }
        }

        /// collider off, the game's own fly states yes for you, water, tar, a ship and an area's
        /// light left first. False (with the reason in message) when it can't be turned on.
        private static bool TurnOn(Player p, out string message)
        {
            if (p.IsDead()) { message = "noclip: not while dead."; return false; }
            if (p.IsAttached()) { message = "noclip: get up first (not while sitting, riding or steering)."; return false; }
            if (p.IsTeleporting()) { message = "noclip: wait until the teleport is done."; return false; }
            CapsuleCollider col = ColliderOf(p);
            if (col == null || BodyOf(p) == null)
            {
                message = "noclip: your character's collider wasn't found.";
                return false;
            }
            // The exits are sent while the collider is still on, because each exit is given this
            // collider. A collider that is already off has nothing left to exit.
            string left = col.enabled ? LeaveTriggers(p, col) : "";
            // The collider goes off only after the triggers are left, and before On is set.
            col.enabled = false;
            On = true;
            s_player = p;
            s_since = Time.time;
            s_from = p.transform.position;
            s_hasLast = false;
            s_toldUnder = false;
            s_underSkips = 0;
            s_pushes = 0;
            s_recollided = 0;
            s_landing = null;
            // About half a second after turning on, the counters are checked once. The game may
            // also have counted the player out of the same volumes, driving a counter below 0.
            s_checkCounters = Time.time + 0.5f;        // once on, verify the water and tar counters
            DevCommands.Runner();
            string hiding = NoClipHide.Begin(p);
            message = "Noclip on: fly through walls, rock and the ground with the fly keys"
                + " (Space up, Left Ctrl down, Shift faster; speed " + Character.m_debugFlySpeed + ")"
                + (NoClipHide.Hiding ? ". Creatures, spawners and raids don't notice you." : ".")
                + " noclip again to land.";
            // Logging is capped at 60 on/off lines in total.
            if (s_logs++ < 60) TuneupsPlugin.Log?.LogInfo("noclip on at " + DevCommands.Where(s_from)
                + ", fly speed " + Character.m_debugFlySpeed + " (x2.5 running)"
                + (left.Length > 0 ? "; left as the game does when you step out: " + left : "")
                + "; " + hiding + ".");
            return true;
        }

        /// leaves the triggers you are inside of, as the game does when you step out of them,
        /// before the collider goes off: an area's own light, a ship (it counts you out of its
        /// players list), water and tar. The list of what was left (for the log).
        private static string LeaveTriggers(Player p, CapsuleCollider col)
        {
            List<string> left = new List<string>();
            int[] liquids;
            try  // an area's own light
            {
                if (s_zone == null) s_zone = AccessTools.Field(typeof(EnvZone), "s_triggered");
                if (s_zoneExit == null) s_zoneExit = AccessTools.Method(typeof(EnvZone), "OnTriggerExit", new[] { typeof(Collider) });
                EnvZone z = s_zone == null ? null : s_zone.GetValue(null) as EnvZone;
                if (z != null && s_zoneExit != null)
                {
                    s_zoneExit.Invoke(z, new object[] { col });
                    left.Add("an area's own light (" + z.m_environment + ")");
                }
            }
            catch (Exception e) { left.Add("light area failed: " + e.Message); }
            try  // a ship: its OnTriggerExit counts you out
            {
                if (s_currentShips == null) s_currentShips = AccessTools.Field(typeof(Ship), "s_currentShips");
                if (s_shipPlayers == null) s_shipPlayers = AccessTools.Field(typeof(Ship), "m_players");
                if (s_shipExit == null) s_shipExit = AccessTools.Method(typeof(Ship), "OnTriggerExit", new[] { typeof(Collider) });
                List<Ship> ships = s_currentShips == null ? null : s_currentShips.GetValue(null) as List<Ship>;
                if (ships != null && s_shipExit != null && s_shipPlayers != null)
                    foreach (Ship ship in new List<Ship>(ships))
                        if (ship != null)
                        {
                            List<Player> onIt = s_shipPlayers.GetValue(ship) as List<Player>;
                            // Only ships that list this player among their players are exited.
                            if (onIt != null && onIt.Contains(p))
                            {
                                s_shipExit.Invoke(ship, new object[] { col });
                                left.Add("a ship");
                            }
                        }
            }
            catch (Exception e) { left.Add("ship failed: " + e.Message); }
            // Index 0 is read as the water count and index 1 as the tar count. Each exit is tried
            // only when its count is above 0.
            liquids = LiquidsOf == null ? null : LiquidsOf(p);
            try  // water
            {
                if (liquids != null && liquids.Length > 0 && liquids[0] > 0)
                {
                    if (s_waterIn == null) s_waterIn = AccessTools.Field(typeof(WaterVolume), "m_inWater");
                    if (s_waterExit == null) s_waterExit = AccessTools.Method(typeof(WaterVolume), "OnTriggerExit", new[] { typeof(Collider) });
                    List<WaterVolume> volumes = WaterVolume.Instances;
                    if (volumes != null && s_waterIn != null && s_waterExit != null)
                        foreach (WaterVolume volume in new List<WaterVolume>(volumes))
                            if (volume != null)
                            {
                                List<IWaterInteractable> inside = s_waterIn.GetValue(volume) as List<IWaterInteractable>;
                                if (inside != null && inside.Contains(p))
                                {
                                    s_waterExit.Invoke(volume, new object[] { col });
                                    left.Add("water");
                                }
                            }
                }
            }
            catch (Exception e) { left.Add("water failed: " + e.Message); }
            try  // tar
            {
                if (liquids != null && liquids.Length > 1 && liquids[1] > 0)
                {
                    if (s_tarIn == null) s_tarIn = AccessTools.Field(typeof(LiquidSurface), "m_inWater");
                    if (s_tarExit == null) s_tarExit = AccessTools.Method(typeof(LiquidSurface), "OnTriggerExit", new[] { typeof(Collider) });
                    if (s_tarIn != null && s_tarExit != null)
                        foreach (LiquidSurface tar in UnityEngine.Object.FindObjectsByType<LiquidSurface>(FindObjectsSortMode.None))
                            if (tar != null)
                            {
                                List<IWaterInteractable> inside = s_tarIn.GetValue(tar) as List<IWaterInteractable>;
                                if (inside != null && inside.Contains(p))
                                {
                                    s_tarExit.Invoke(tar, new object[] { col });
                                    left.Add("tar");
                                }
                            }
                }
            }
            catch (Exception e) { left.Add("tar failed: " + e.Message); }
            // The result is empty when nothing was left, and TurnOn then leaves that part out of
            // its log.
            return string.Join(", ", left.ToArray());
        }

        /// puts the player's liquid and ship counters that went below 0 back to 0 (the log says
        /// which were).
        private static void CheckCounters(Player p)
        {
            try
            {
                List<string> left = new List<string>();
                int[] liquids = LiquidsOf == null ? null : LiquidsOf(p);
                if (liquids != null)
                    for (int i = 0; i < liquids.Length; i++)
                        if (liquids[i] < 0) { left.Add("liquid " + i + " " + liquids[i]); liquids[i] = 0; }
                if (p.InNumShipVolumes < 0) { left.Add("ships " + p.InNumShipVolumes); p.InNumShipVolumes = 0; }
                if (left.Count > 0)
                    TuneupsPlugin.Log?.LogInfo("noclip: the game had also counted you out of "
                        + string.Join(", ", left.ToArray()) + "; put back to 0.");
            }
            catch { }
        }

        /// a frame while noclip: make sure the collider is off (something else may have put it on),
        /// note that something moved you, verify the submerge counts, and watch the landing.
        internal static void FixedTick()
        {
            if (On)
            {
                Player p = s_player;
                // Unity's null check also catches a destroyed character. Only state is cleared,
                // and the character is not touched.
                if (p == null) { Forget("your character is gone (logged out or died)"); }
                else if (p != Player.m_localPlayer) { string _; TurnOff("your character changed", out _); }
                else
                {
                    CapsuleCollider col = ColliderOf(p);
                    if (col != null && col.enabled)
                    {
                        col.enabled = false;            // something turned your collisions on again
                        s_recollided++;
                        if (s_recollided <= 3) TuneupsPlugin.Log?.LogInfo("noclip: something turned your collisions back on at "
                            + DevCommands.Where(p.transform.position) + "; off again.");
                    }
                    Vector3 at = p.transform.position;
                    // Before the first frame is stored there is nothing to compare with. A
                    // teleport's jump is not counted as a push.
                    if (s_hasLast && !p.IsTeleporting() && MovedTooFar(s_lastPos, at, Character.m_debugFlySpeed, Time.fixedDeltaTime))
                    {
                        s_pushes++;                      // something moved you
                        if (s_pushes <= 5 && s_pushLogs++ < 20) TuneupsPlugin.Log?.LogInfo("noclip: something moved you "
                            + Metres(Vector3.Distance(s_lastPos, at)) + " in one step, from " + DevCommands.Where(s_lastPos)
                            + " to " + DevCommands.Where(at) + ".");
                    }
                    s_lastPos = at;
                    s_hasLast = true;
                    // A value of 0 marks the counter check as done, so it runs only once per
                    // turn-on.
                    if (s_checkCounters > 0f && Time.time >= s_checkCounters)
                    {
                        s_checkCounters = 0f;
                        CheckCounters(p);
                    }
                }
            }
            // The landing is watched outside the On branch, because it continues after noclip is
            // off.
            if (s_landing != null) Landing();
        }

        /// farther than the fly can take you in one step: three steps of the fly speed running
        /// (x2.5), plus 2 m.
        internal static bool MovedTooFar(Vector3 from, Vector3 to, int flySpeed, float dt)
        {
            // The reach is three fixed steps at running fly speed, plus 2 m. For example, speed 20
            // and dt 0.02 give 20 × 2.5 × 0.02 × 3 + 2 = 5 m. The floors of 1 and 0.005 keep the
            // reach positive for a speed or step of 0. Squared lengths are compared, so no square
            // root is taken.
            float reach = Math.Max(1, flySpeed) * 2.5f * Math.Max(0.005f, dt) * 3f + 2f;
            return (to - from).sqrMagnitude > reach * reach;
        }

        /// after noclip ends: keeps the game's fall height at the height now, so the fall does no
        /// damage, until you touch ground, water, sit down or die (or LandingSeconds pass); a fall
        /// of more than 4 m is logged.
        private static void Landing()
        {
            Player p = s_landing;
            // The watch also stops if noclip comes back on or after LandingSeconds (30 s).
            if (p == null || On || Time.time - s_landingStart > LandingSeconds)
            {
                s_landing = null;
                return;
            }
            Vector3 now = p.transform.position;
            // The fall height is held at the current height on every step, so any fall while
            // watched starts from here.
            if (MaxAirOf != null) MaxAirOf(p) = now.y;
            // from 0.3 s: not before then (the ground touch may not have been updated with the collider back on yet)
            if ((Time.time - s_landingStart > 0.3f && GroundTouchOf != null && GroundTouchOf(p) < 0.1f) || p.InWater() || p.IsAttached() || p.IsDead())
            {
                float fell = s_landingFrom - now.y;
                // Only falls of more than 4 m are logged, and at most 20 such lines.
                if (fell > 4f && s_landLogs++ < 20) TuneupsPlugin.Log?.LogInfo("noclip: landed "
                    + Metres(fell) + " below where noclip ended" + (p.InWater() ? ", in water" : "") + "; no fall damage.");
                s_landing = null;
            }
        }

        /// The player if noclip is on, null otherwise.
        internal static Player Who
        {
            get
            {
                if (!On) return null;
                return s_player;
            }
        }

        /// collider on again (unless Server Devcommands' own noclip is still on), moved up to an
        /// open spot if you are inside something, velocity zeroed and the landing watched.
        internal static bool TurnOff(string why, out string message)
        {
            Player p = s_player;
            // State is cleared first. From here on the fly postfixes and the under-ground prefix
            // no longer act for this player, even if the steps below throw.
            On = false;
            s_player = null;
            string hid = NoClipHide.End(why);
            if (p == null)
            {
                message = "Noclip off.";
                if (s_logs++ < 60) TuneupsPlugin.Log?.LogInfo("noclip off (" + why + "): your character is gone"
                    + (hid.Length > 0 ? "; " + hid : "") + ".");
                return true;
            }
            CapsuleCollider col = ColliderOf(p);
            Rigidbody body = BodyOf(p);
            Vector3 pos = p.transform.position;
            string unstuck = "";
            // When Server Devcommands' own noclip is still on, the collider stays off and no
            // unstuck move is made, since that noclip is still flying the player.
            bool otherWants = OtherNoClipWanted();     // another noclip stays on: its collider stays off too
            if (col != null && !p.IsDead() && !otherWants) unstuck = Unstuck(p, col, body, ref pos, out message);
            else message = "Noclip off.";
            if (col != null && !otherWants) col.enabled = true;
            // Leftover fly velocity is cleared, so turning noclip off does not fling the player.
            if (body != null) body.linearVelocity = Vector3.zero;
            // The fall height starts at the final position, after any unstuck move, so that move
            // itself is not counted as a fall.
            if (MaxAirOf != null) MaxAirOf(p) = pos.y;     // the fall is counted from here
            s_landing = p;
            s_landingStart = Time.time;
            s_landingFrom = pos.y;
            if (s_logs++ < 60) TuneupsPlugin.Log?.LogInfo("noclip off (" + why + ") at " + DevCommands.Where(pos)
                + " after " + (Time.time - s_since).ToString("0", CultureInfo.InvariantCulture) + " s, "
                + Metres(Vector3.Distance(s_from, pos)) + " from where it was turned on; "
                + unstuck
                + (s_underSkips > 0 ? "; it kept you under the ground against the game's lift" : "")
                + (s_pushes > 0 ? "; something else moved you " + s_pushes + " times" : "")
                + (s_recollided > 0 ? "; something turned your collisions on " + s_recollided + " times" : "")
                + (otherWants ? "; Server Devcommands' own noclip (fly) is still on, so your collisions stay off with it" : "")
                + (hid.Length > 0 ? "; " + hid : "") + ".");
            return true;
        }

        /// noclip ends without touching the character (it is gone): only the state is cleared.
        internal static void Forget(string why)
        {
            string hid = NoClipHide.Forget(why);       // also when noclip itself is already off
            // When neither noclip nor a landing watch is active, there is nothing more to clear.
            // The hiding is still ended above.
            if (!On && s_landing == null) return;
            if (On && s_logs++ < 60) TuneupsPlugin.Log?.LogInfo("noclip ended: " + why + (hid.Length > 0 ? "; " + hid : "") + ".");
            On = false;
            s_player = null;
            s_landing = null;
        }

        internal static void TickFailed(Exception e)
        {
            if (s_errors++ < 5) TuneupsPlugin.Log?.LogWarning("noclip: " + e.Message);
        }

        private static bool OtherNoClipWanted()
        {
            try
            {
                if (!s_otherLooked)
                {
                    s_otherLooked = true;
                    Type flyFeatures = OtherMods.Find("server_devcommands", "ServerDevcommands", "ServerDevcommands.FlyFeatures");
                    MethodInfo m = flyFeatures == null ? null : AccessTools.Method(flyFeatures, "NoClipPlayerEnabled", Type.EmptyTypes);
                    // Only a static method with no parameters that returns bool is used. Otherwise
                    // the other noclip counts as absent.
                    s_otherNoClip = m != null && m.IsStatic && m.ReturnType == typeof(bool) ? m : null;
                }
                // The lookup happens once. A failed lookup or call counts as not wanted.
                return s_otherNoClip != null && (bool)s_otherNoClip.Invoke(null, null);
            }
            catch { return false; }
        }

        /// if you are inside something when your collisions come back, puts you on the nearest
        /// open spot above and says what you were in. The return is for the log; message is what
        /// the player (or the console) is told. No move when no open spot is found within reach or
        /// the check fails: the game's own checks take over.
        private static string Unstuck(Player p, CapsuleCollider col, Rigidbody body, ref Vector3 at, out string message)
        {
            message = "Noclip off.";
            try
            {
                Vector3 feet = at;
                // This is the offset from the feet to the collider's centre in world space. The
                // capsule tests at v + toCenter check the body as it would stand with its feet at
                // v.
                Vector3 toCenter = p.transform.TransformPoint(col.center) - feet;
                float radius = Math.Max(0.1f, col.radius);
                // The half height is kept at least as large as the radius, so the capsule's line
                // length (half - radius) is never negative.
                float half = Math.Max(radius, col.height * 0.5f);
                int mask = Mask();
                s_what = null;
                // The first test uses half the radius, so merely brushing a wall does not count as
                // stuck. While climbing, 0.95 of the radius is used, so the spot chosen nearly
                // fits the full body.
                if (float.IsNaN(InsideTop(feet, mask)) && !Touching(feet + toCenter, radius * 0.5f, half - radius, mask))
                    return "an open spot, nothing moved";
                Vector3 spot;
                int tries;
                bool climbed = Climb(feet,
                    v => InsideTop(v, mask),
                    v => Touching(v + toCenter, radius * 0.95f, half - radius, mask),
                    ClimbStep, MostClimb, out spot, out tries);
                // A climb that succeeded without rising means the feet were already at an open
                // spot.
                if (climbed && spot.y - feet.y < 0.01f) return "an open spot, nothing moved";
                string what = s_what ?? "something";
                if (!climbed)
                {
                    message = "Noclip off. You are inside " + what + " and no open spot was found above; the game's own checks take over.";
                    return "inside " + what + ", no open spot found within " + MostClimb.ToString("0", CultureInfo.InvariantCulture)
                        + " m above (" + tries + " tries): left there, the game's own checks take over";
                }
                // Both the transform and the rigidbody are set, so the next physics step does not
                // put the body back where it was.
                p.transform.position = spot;
                if (body != null) body.position = spot;
                at = spot;
                message = "Noclip off. You were inside " + what + ": moved " + Metres(spot.y - feet.y) + " up to the nearest open spot.";
                return "inside " + what + ": moved " + Metres(spot.y - feet.y) + " up to the nearest open spot "
                    + DevCommands.Where(spot) + " (" + tries + " tries)";
            }
            catch (Exception e) { return "the check for being inside something failed (" + e.Message + ")"; }
        }

        /// from feet upwards: over the top of solid geometry you are inside, else a step up while
        /// the character doesn't fit, until both are open; gives up after climbing more than most
        /// or 200 tries.
        internal static bool Climb(Vector3 feet, Func<Vector3, float> insideTop, Func<Vector3, bool> touching,
            float step, float most, out Vector3 spot, out int tries)
        {
            Vector3 v = feet;
            tries = 1;
            while (tries <= 200)
            {
                // The height limit and the 200-try cap both end the climb. At plain 0.25 m steps,
                // 200 tries reach only 50 m. Only the jumps over solid tops can climb toward the
                // full 500 m.
                if (v.y - feet.y > most) break;
                float top = insideTop(v);
                // This always rises by at least 0.1 m, even when the top found is below the
                // current point, so every try makes progress and the loop cannot stall.
                if (!float.IsNaN(top)) v.y = Math.Max(top + 0.1f, v.y + 0.1f);
                else if (touching(v)) v.y += step;
                else { spot = v; return true; }
                tries++;
            }
            spot = feet;
            return false;
        }

        private static int Mask()
        {
            // 0 stands for not computed yet, and the mask is cached after that.
            if (s_mask == 0)
                return s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            return s_mask;
        }

        /// whether a capsule around center (halfLine up and down, radius wide) touches anything
        /// solid in the mask, triggers ignored; the first thing found is named.
        private static bool Touching(Vector3 center, float radius, float halfLine, int mask)
        {
            Vector3 up = Vector3.up * Math.Max(0f, halfLine);
            // The cheap yes/no test runs first. The overlap query runs only to name the first
            // thing found, once per unstuck.
            if (!Physics.CheckCapsule(center - up, center + up, radius, mask, QueryTriggerInteraction.Ignore)) return false;
            if (s_what == null)
            {
                Collider[] near = Physics.OverlapCapsule(center - up, center + up, radius, mask, QueryTriggerInteraction.Ignore);
                if (near != null && near.Length > 0) s_what = Describe(near[0]);
            }
            return true;
        }

        /// the height of the top of the solid geometry feet are inside (the ray up hits a back
        /// face before any front face), when there is such geometry below too or nothing below at
        /// all; NaN otherwise.
        private static float InsideTop(Vector3 feet, int mask)
        {
            // The rays start 5 cm above the feet, so a floor exactly at foot height does not count
            // as being inside it.
            Vector3 from = feet + Vector3.up * 0.05f;
            bool was = Physics.queriesHitBackfaces;
            try
            {
                Physics.queriesHitBackfaces = false;
                RaycastHit near, down;
                bool hitUp = Physics.Raycast(from, Vector3.up, out near, 1000f, mask, QueryTriggerInteraction.Ignore);
                bool hitDown = Physics.Raycast(from, Vector3.down, out down, 1000f, mask, QueryTriggerInteraction.Ignore);
                // This is a global physics setting. It is switched per query here, and the finally
                // block restores the caller's value even when a raycast throws.
                Physics.queriesHitBackfaces = true;
                RaycastHit roof, cave;
                bool hitBackUp = Physics.Raycast(from, Vector3.up, out roof, 1000f, mask, QueryTriggerInteraction.Ignore);
                bool hitBackDown = Physics.Raycast(from, Vector3.down, out cave, 1000f, mask, QueryTriggerInteraction.Ignore);
                // With back faces on, a ray up that hits nearer than the front-face-only ray has
                // met the inside of a surface, so the feet are within solid geometry. For example,
                // a back face 0.3 m up and the first front face 2 m up means inside rock whose top
                // is 0.3 m up.
                bool insideRock = hitBackUp && (!hitUp || roof.distance < near.distance - 0.01f);
                // The same test downwards. Inside counts only when the ray down also starts inside
                // the same kind of shell, or when nothing at all lies below (under the terrain). A
                // lone back face above, such as a one-sided roof, is not enough.
                bool ground = hitBackDown && (!hitDown || cave.distance < down.distance - 0.01f);
                if (insideRock && (ground || !hitBackDown))
                {
                    if (s_what == null) s_what = Describe(roof.collider) + (!hitBackDown ? " (under the ground)" : "");
                    return roof.point.y;
                }
                return float.NaN;
            }
            finally { Physics.queriesHitBackfaces = was; }
        }

        private static string Describe(Collider c)
        {
            if (c == null) return "something";
            try
            {
                string name = Utils.GetPrefabName(c.transform.root.gameObject);
                // A collider under a Heightmap is named "the ground" rather than by its prefab
                // name.
                if (c.GetComponentInParent<Heightmap>() != null) name = "the ground";
                return name + " (" + LayerMask.LayerToName(c.gameObject.layer) + ")";
            }
            catch { return "something"; }
        }

        internal static string State = "not added yet";
    }
}
