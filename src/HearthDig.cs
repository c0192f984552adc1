/*
 * Lets the local player turn the cave-digging mod's carving off and on for their own pickaxe with
 * a key. Find locates that mod's dig-tool test, its terrain-op carving prefix and two static flags
 * of its attack patch by reflection, and compares four methods' IL fingerprints with fixed values.
 * TurnOn patches the dig-tool test and the carving prefix only when all of them match. Both
 * prefixes read the saved Digging entry and step aside when it is on. Tick polls the key, shows a
 * reminder and flips Digging. After three errors in BeforeCarve the prefixes stop acting at once,
 * and the next Tick removes the patches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Tuneups
{
    // A key press with a pickaxe in hand switches Hearth Below's cave digging off and on for your own
    // pickaxe. Off, your own pickaxe hits dig as in the game; on, Hearth Below digs caves as before. Only
    // used when Hearth Below's digging code has the fingerprints this was made for (Hearth Below 0.7.0).
    internal static class HearthDig
    {
        /// <summary>
        /// Plugin id passed to OtherMods.Find together with the assembly name and full type name to
        /// locate the other mod's types.
        /// </summary>
        internal const string Guid = "Azumatt.HearthBelow";
        internal const string Section = "15 - Hearth Below";
        internal const string Key = "Switch cave digging with a key";

        internal const string Description =
            "Hearth Below makes every pickaxe hit carve caves, and its own switch for that (Voxel Digging)" +
            " is the server's, the same for every player. With this on, a key press with a pickaxe in your" +
            " hand switches cave digging off and on for your own pickaxe. Off: your hits dig like in the" +
            " game (down into the ground, never sideways into it), the way Hearth Below digs with its" +
            " Voxel Digging off, with the game's stamina and wear and no dig preview. On: Hearth Below" +
            " digs caves as before. Caves already dug stay as they are, and a hit on the floor or wall of" +
            " one still changes it (Hearth Below makes every change to dug ground a cave change, also with" +
            " its Voxel Digging off). Other players dig as they have it set. The key is set in Cave" +
            " digging key, and whether cave digging is on is kept in Cave digging, so it stays as you left it after" +
            " you log out. Only switches on with Hearth Below 0.7.0's digging code (or code" +
            " exactly like the parts it works with). Off: the key does nothing and your pickaxe digs as" +
            " Hearth Below has it set. Can be turned on and off while you play. Each player's own setting.";

        internal const string KeyKey = "Cave digging key";

        internal const string KeyDescription =
            "The key that switches cave digging off and on, with a pickaxe in your hand, when Switch cave" +
            " digging with a key is on. H by default; nothing else in the game uses it. Each player's own" +
            " setting.";

        internal const string StateKey = "Cave digging";

        internal const string StateDescription =
            "Whether your pickaxe digs caves with Hearth Below (on) or digs like in the game (off). The" +
            " key switches it, and it is kept between sessions. Only counts while Switch cave digging with a key" +
            " is on. Each player's own setting.";

        // The fingerprints of the Hearth Below 0.7.0 methods this was made for.
        internal const string IsDigToolPrint = "4eb25fe7a4d3644a";
        internal const string CarvePrint = "2b6959377bcbca34";
        internal const string HitPrint = "e734ad8758b71961";
        internal const string HitEndPrint = "5259ebb5301d77f8";

        internal static ConfigEntry<bool> Setting;
        internal static ConfigEntry<KeyboardShortcut> KeySetting;
        /// <summary>
        /// The saved choice both prefixes read: true lets the other mod carve, false gives the
        /// game's dig. It keeps its value and can be changed while the feature is off.
        /// </summary>
        internal static ConfigEntry<bool> Digging;
        internal static bool Active { get; private set; }
        /// <summary>
        /// Swings handed to the game's dig this session, counted in BeforeCarve and shown by
        /// Status.
        /// </summary>
        internal static int Plain;
        /// <summary>
        /// Key presses that flipped Digging.
        /// </summary>
        internal static int Switched;
        /// <summary>
        /// Set by Find and kept after TurnOff, so TurnOff can unpatch later and BeforeCarve can
        /// read the two attack-patch flags.
        /// </summary>
        static MethodInfo s_isDigTool, s_carve, s_hit, s_hitEnd;
        /// <summary>
        /// Reason left by BeforeCarve after its third error; Tick turns the feature off with it, so
        /// unpatching happens outside any patched call.
        /// </summary>
        static string s_stop;
        static FieldInfo s_inAttack, s_localSwing;
        /// <summary>
        /// s_hadPick is whether a live player held a pickaxe on the previous Tick; s_saidPlain
        /// keeps the off reminder to one showing until Digging changes or TurnOn runs.
        /// </summary>
        static bool s_hadPick, s_saidPlain;
        /// <summary>
        /// Per-session caps: five log lines for plain digs, four for ignored key presses, three for
        /// Tick failures; s_errors counts BeforeCarve errors.
        /// </summary>
        static int s_errors, s_plainLogs, s_ignoredLogs, s_failLogs;
        /// <summary>
        /// Cache from item type data to whether it digs, filled by HoldsPickaxe.
        /// </summary>
        static readonly Dictionary<ItemDrop.ItemData.SharedData, bool> s_isPick =
            new Dictionary<ItemDrop.ItemData.SharedData, bool>();
        internal static string State = "off: not set up yet";

        /// <summary>
        /// Digging defaults to true, so until the key is first pressed the other mod carves as
        /// before.
        /// </summary>
        internal static ConfigEntry<bool> Bind(ConfigFile config)
        {
            Setting = config.Bind(Section, Key, true, Description);
            KeySetting = config.Bind(Section, KeyKey,
                new KeyboardShortcut(KeyCode.H), KeyDescription);
            Digging = config.Bind(Section, StateKey, true, StateDescription);

            // Any change of Digging, by key or in the config file, resets the reminder and logs
            // the new value, adding that it is only saved when the feature is off.
            Digging.SettingChanged += delegate
            {
                s_saidPlain = false;
                TuneupsPlugin.Log?.LogInfo("Hearth Below cave digging " + (Digging.Value ? "on" : "off") +
                                            " for your pickaxe" + (Active ? "" : " (saved; " + State + ")") + ".");
            };
            return Setting;
        }

        /// <summary>
        /// Example: active, key H, Digging off after 12 plain hits gives "on, key H, cave digging
        /// off now (12 pickaxe hits dug like in the game this session)".
        /// </summary>
        internal static string Status()
        {
            if (!Active)
            {
                return State;
            }

            string key = KeySetting is null ? "?" : KeySetting.Value.ToString();
            return "on, key " + key + ", cave digging " + (Digging is null || Digging.Value ? "on" : "off") + " now" +
                   (Plain > 0 ? " (" + Plain + " pickaxe hits dug like in the game this session)" : "");
        }

        /// <summary>
        /// Compares with Active so patches are added or removed only on a real change; off while
        /// already off only refreshes State.
        /// </summary>
        internal static void Apply(bool on)
        {
            try
            {
                if (on && !Active)
                {
                    TurnOn();
                }
                else if (!on && Active)
                {
                    TurnOff("turned off in the settings");
                }
                else if (!on)
                {
                    State = "off: turned off in the settings";
                }
            }
            catch (Exception exception)
            {
                TuneupsPlugin.Log?.LogWarning("Cave digging key (Hearth Below): " + exception.Message +
                                              "; your pickaxe digs as Hearth Below has it set.");
                // A throw from this second attempt is dropped, so Apply never passes an exception
                // on.
                try
                {
                    TurnOff("an error (" + exception.Message + ")");
                }
                catch
                {
                }
            }
        }

        // Finds Hearth Below's types, methods and fields and checks their fingerprints; the reason says why not.
        internal static bool Find(out string why)
        {
            why = null;
            // Null here alone is reported as not installed; any later miss means a different
            // digging code.
            Type digSettings = OtherMods.Find(Guid, "HearthBelow", "HearthBelow.Digging.DigSettings");
            if (digSettings is null)
            {
                why = "Hearth Below isn't installed";
                return false;
            }

            Type terrainOpAwake = OtherMods.Find(Guid, "HearthBelow", "HearthBelow.Patches.TerrainOp_Awake_Patch");
            Type attack = OtherMods.Find(Guid, "HearthBelow", "HearthBelow.Patches.Attack_SpawnOnHitTerrain_Patch");
            string notThis = "Hearth Below's digging code isn't the one this was made for (Hearth Below 0.7.0)";
            if (terrainOpAwake is null || attack is null)
            {
                why = notThis;
                return false;
            }

            // The dig-tool test and carving prefix are looked up with their parameter types; the
            // attack prefix and finalizer by name only.
            s_isDigTool = AccessTools.DeclaredMethod(digSettings, "IsDigTool", new[] { typeof(ItemDrop.ItemData) });
            s_carve = AccessTools.DeclaredMethod(terrainOpAwake, "Prefix", new[] { typeof(TerrainOp) });
            s_hit = AccessTools.DeclaredMethod(attack, "Prefix");
            s_hitEnd = AccessTools.DeclaredMethod(attack, "Finalizer");
            s_inAttack = AccessTools.DeclaredField(attack, "InTerrainAttack");
            s_localSwing = AccessTools.DeclaredField(attack, "LocalPlayerSwing");
            // These checks back later use: the patched methods must be static with bool and void
            // results, and BeforeCarve casts both fields to bool after reading them with a null
            // instance.
            if (s_isDigTool is null || !s_isDigTool.IsStatic || s_isDigTool.ReturnType != typeof(bool) ||
                s_carve is null || !s_carve.IsStatic || s_carve.ReturnType != typeof(void) ||
                s_hit is null || s_hitEnd is null ||
                s_inAttack is null || !s_inAttack.IsStatic || s_inAttack.FieldType != typeof(bool) ||
                s_localSwing is null || !s_localSwing.IsStatic || s_localSwing.FieldType != typeof(bool))
            {
                why = notThis;
                return false;
            }

            // All four fingerprints must match, although only the dig-tool test and the carving
            // prefix get patched.
            string isDig = IL.Fingerprint(s_isDigTool);
            string carve = IL.Fingerprint(s_carve);
            string hitCode = IL.Fingerprint(s_hit);
            string hitEndCode = IL.Fingerprint(s_hitEnd);
            if (isDig != IsDigToolPrint || carve != CarvePrint || hitCode != HitPrint || hitEndCode != HitEndPrint)
            {
                why = notThis;
                // The mismatch log lists the found values next to the expected ones in the same
                // order.
                FileLog.Setup(TuneupsPlugin.Log, "Cave digging key (Hearth Below): its code's fingerprints are " +
                                                  "IsDigTool " + isDig + ", carving " + carve + ", hit " + hitCode +
                                                  ", hit end " + hitEndCode + "; this was made for " + IsDigToolPrint +
                                                  ", " + CarvePrint + ", " + HitPrint + ", " + HitEndPrint + ".");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Find runs again on every turn-on, so the methods are looked up afresh. The error count,
        /// pending stop and reminder are reset, so a feature stopped after errors works again after
        /// switching off and on.
        /// </summary>
        static void TurnOn()
        {
            if (!Find(out string why))
            {
                State = "off: " + why;
                FileLog.Setup(TuneupsPlugin.Log, "Cave digging key (Hearth Below) not used: " + why + ".");
                return;
            }

            TuneupsPlugin.Harmony.Patch(s_isDigTool,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(HearthDig), nameof(BeforeIsDigTool))));
            TuneupsPlugin.Harmony.Patch(s_carve,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(HearthDig), nameof(BeforeCarve))));
            s_errors = 0;
            s_stop = null;
            s_saidPlain = false;
            Active = true;
            State = "on";
            FileLog.Setup(TuneupsPlugin.Log, "Cave digging key (Hearth Below) on: key " + KeySetting.Value +
                                              " with a pickaxe in hand; cave digging is " +
                                              (Digging.Value ? "on" : "off") + " for your pickaxe.");
        }

        /// <summary>
        /// Active and State change first. Each unpatch has its own try, so a failure in one still
        /// lets the other be removed. The found methods stay set.
        /// </summary>
        static void TurnOff(string why)
        {
            Active = false;
            State = "off: " + why;
            try
            {
                if (s_isDigTool is not null)
                {
                    TuneupsPlugin.Harmony.Unpatch(s_isDigTool, AccessTools.Method(typeof(HearthDig), nameof(BeforeIsDigTool)));
                }
            }
            catch (Exception exception)
            {
                FileLog.Setup(TuneupsPlugin.Log, "Cave digging key: taking out the dig tool patch: " + exception.Message + ".");
            }

            try
            {
                if (s_carve is not null)
                {
                    TuneupsPlugin.Harmony.Unpatch(s_carve, AccessTools.Method(typeof(HearthDig), nameof(BeforeCarve)));
                }
            }
            catch (Exception exception)
            {
                FileLog.Setup(TuneupsPlugin.Log, "Cave digging key: taking out the carving patch: " + exception.Message + ".");
            }
        }

        // With cave digging off, Hearth Below's dig tool test says no.
        static bool BeforeIsDigTool(ref bool __result)
        {
            // Passes through when cave digging is on, when Digging isn't bound, or after three
            // carving errors; otherwise the test answers false for any item it is asked about.
            if (Digging is null || Digging.Value || s_errors >= 3)
            {
                return true;
            }

            __result = false;
            return false;
        }

        // With cave digging off, Hearth Below's carving is skipped for a terrain hit of your own swing, so the
        // game's own dig runs. Everything else is Hearth Below's own code.
        static bool BeforeCarve(TerrainOp __0)
        {
            // Same pass-through rules as BeforeIsDigTool.
            if (Digging is null || Digging.Value || s_errors >= 3)
            {
                return true;
            }

            try
            {
                // Both static flags of the other mod's attack patch must be set; any other terrain
                // op is left to the other mod.
                if (!(bool)s_inAttack.GetValue(null) || !(bool)s_localSwing.GetValue(null))
                {
                    return true; // not a terrain hit of your own swing
                }

                // With the game's terrain ops switched off, the other mod's prefix runs as usual
                // and nothing is counted.
                if (TerrainOp.m_forceDisableTerrainOps)
                {
                    return true;
                }

                // Returning false below skips the other mod's carving prefix only; it returns
                // void, so the terrain op it was called for still goes on.
                Plain++;
                if (s_plainLogs < 5)
                {
                    s_plainLogs++;
                    // The position is used only for the log line; a null op logs (0.0, 0.0, 0.0).
                    Vector3 where = __0 == null ? Vector3.zero : __0.transform.position;
                    TuneupsPlugin.Log?.LogInfo("Cave digging off: your pickaxe hit at (" + where.x.ToString("0.0") +
                                                ", " + where.y.ToString("0.0") + ", " + where.z.ToString("0.0") +
                                                ") digs like in the game" +
                                                (s_plainLogs == 5
                                                    ? " (no more of these lines this session; the tuneups command counts them)"
                                                    : "") + ".");
                }

                return false;
            }
            catch (Exception exception)
            {
                // From the third error both prefixes pass through at once via s_errors, and s_stop
                // leaves the unpatching to the next Tick.
                if (++s_errors >= 3)
                {
                    s_stop = "it stopped itself after errors (" + exception.Message + ")";
                    TuneupsPlugin.Log?.LogWarning("Cave digging key (Hearth Below) stopped after errors: " +
                                                  exception.Message + ". Your pickaxe digs as Hearth Below has it set" +
                                                  " until you restart (or turn Switch cave digging with a key off and on).");
                }

                return true; // Hearth Below's own dig, the way it has it
            }
        }

        // Whether the held weapon digs ground: its hit spawns something with a TerrainOp in it. Kept per item type.
        internal static bool HoldsPickaxe(Player p)
        {
            // A null player, no weapon or no shared data all count as no pickaxe.
            ItemDrop.ItemData.SharedData shared = p == null ? null : p.GetCurrentWeapon()?.m_shared;
            if (shared is null)
            {
                return false;
            }

            if (!s_isPick.TryGetValue(shared, out bool isPick))
            {
                // Searches inactive children too (the true argument). Example: a weapon that
                // spawns nothing on a terrain hit caches false.
                isPick = shared.m_spawnOnHitTerrain != null && shared.m_spawnOnHitTerrain.GetComponentInChildren<TerrainOp>(true) != null;
                // The whole cache is dropped once it holds more than 256 types; the only cost is
                // testing seen items again.
                if (s_isPick.Count > 256)
                {
                    s_isPick.Clear();
                }

                s_isPick[shared] = isPick;
            }

            return isPick;
        }

        /// <summary>
        /// Typing, the inventory or the big map open all block the key.
        /// </summary>
        static bool Blocked() => NightViewKey.Typing() || InventoryGui.IsVisible() || Minimap.IsOpen();

        /// <summary>
        /// Order each call: a pending stop first, then the reminder, then the key. The held-pickaxe
        /// state updates even when the key isn't pressed.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                if (s_stop is not null && Active)
                {
                    TurnOff(s_stop);
                    s_stop = null;
                }

                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    // Reset with no player, so the reminder can show again once a player holds a
                    // pickaxe.
                    s_hadPick = false;
                    return;
                }

                bool holds = HoldsPickaxe(player) && !player.IsDead();
                // The reminder only appears on the change from not holding to holding, while
                // active with digging off, once per Digging value.
                if (holds && !s_hadPick && Active && Digging is not null && !Digging.Value && !s_saidPlain)
                {
                    s_saidPlain = true;
                    player.Message(MessageHud.MessageType.TopLeft, "Cave digging off (" + KeySetting.Value + " turns it on)", 0, null);
                }

                s_hadPick = holds;

                // A shortcut without a main key never fires.
                if (KeySetting is null || KeySetting.Value.MainKey == KeyCode.None || !KeySetting.Value.IsDown())
                {
                    return;
                }

                // The first reason that fits is used, in this order. Example: setting on, active,
                // pickaxe held, map open gives the typing-or-menu reason.
                string ignored = Setting is null || !Setting.Value ? "turned off in the settings"
                    : !Active ? State
                    : !holds ? "no pickaxe in hand"
                    : Blocked() || player.InPlaceMode() ? "typing, a menu, the inventory or the map open, or building"
                    : null;
                if (ignored is not null)
                {
                    // Presses without a pickaxe are never logged; other ignored presses are logged
                    // up to four times a session.
                    if (s_ignoredLogs < 4 && ignored != "no pickaxe in hand")
                    {
                        s_ignoredLogs++;
                        TuneupsPlugin.Log?.LogInfo("Cave digging key pressed but not used: " + ignored + ".");
                    }

                    return;
                }

                Switched++;
                // Setting the entry fires its SettingChanged handler, so the log line and the
                // reminder reset follow every switch.
                Digging.Value = !Digging.Value;
                player.Message(MessageHud.MessageType.Center,
                    Digging.Value ? "Cave digging on" : "Cave digging off: your pickaxe digs like in the game", 0, null);
            }
            catch (Exception exception)
            {
                // Only the first three failures are logged; later ones are dropped and the next
                // call runs as usual.
                if (s_failLogs++ < 3)
                {
                    TuneupsPlugin.Log?.LogWarning("Cave digging key: " + exception);
                }
            }
        }
    }
}
