/*
 * Patches one static Jotunn method with a Harmony prefix that skips it when the LevelEffects
 * passed has no character, or its character has no ZNetView. Find checks the type, method name,
 * signature and result, reads the Jotunn version for messages, and prepares field accessors.
 * TurnOn patches, TurnOff unpatches, and Apply picks between them by comparing the setting with
 * Active. The prefix counts skips for levels above 2 and logs the first five in full, then a count
 * every fifty. After three errors it lets every call through. Where, Customs and N only build log
 * text.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Tuneups
{
    // Jotunn's CreatureManager patch EnableCumulativeLevelEffects runs its star-equipment check on a dying
    // 2+ star creature's ragdoll, which has no character. The check throws and stops the death halfway,
    // leaving the creature at 0 health. This skips that method for a LevelEffects without a character and
    // changes nothing else.
    internal static class JotunnRagdoll
    {
        /// <summary>
        /// Used both to look up the plugin's metadata in the chainloader and to find its types
        /// through OtherMods.Find.
        /// </summary>
        internal const string Guid = "com.jotunn.jotunn";
        internal const string Section = "17 - Jotunn";
        internal const string Key = "Starred creatures can die";

        internal const string Description =
            "Jotunn 2.30.2 (while another mod adds creatures through it) throws an error when a creature with" +
            " 2 or more stars dies: its star-equipment check runs on the creature's ragdoll, which has no" +
            " creature on it. The error stops the death halfway, so the creature stays at 0 health and" +
            " can't be killed. With this on, that Jotunn check is skipped on ragdolls only, where it has nothing to do; the" +
            " ragdoll keeps the game's own star look, and living creatures go through Jotunn as before." +
            " Creatures already stuck at 0 health die as soon as your game loads them. Off: as Jotunn does" +
            " it. Can be turned on and off while you play. Each player's own setting (the game that runs a" +
            " creature runs its death).";

        /// <summary>
        /// Reflection form of a nested type name: the plus joins Patches to the CreatureManager
        /// type that holds it.
        /// </summary>
        internal const string TypeName = "Jotunn.Managers.CreatureManager+Patches";
        internal const string MethodName = "EnableCumulativeLevelEffects";

        internal static ConfigEntry<bool> Setting;
        internal static bool Active { get; private set; }
        /// <summary>
        /// Kept for unpatching; Find clears it first, so it is null after a failed search.
        /// </summary>
        internal static MethodInfo Target { get; private set; }
        internal static string State = "off: not set up yet";
        /// <summary>
        /// Only used in messages; stays ? when neither metadata nor assembly gives a version.
        /// </summary>
        internal static string JotunnVersion = "?";
        /// <summary>
        /// Counts only skipped calls with a level above 2, not every skipped call.
        /// </summary>
        internal static int Skipped;
        /// <summary>
        /// The first five skips get a full log line each; after that, a count line whenever Skipped
        /// reaches a multiple of fifty.
        /// </summary>
        internal const int FirstLogs = 5;
        internal const int CountEvery = 50;
        /// <summary>
        /// Accessors for the private fields NoCharacter reads; s_instance and s_creatures only feed
        /// Customs.
        /// </summary>
        static AccessTools.FieldRef<LevelEffects, Character> s_character;
        static AccessTools.FieldRef<Character, ZNetView> s_nview;
        static PropertyInfo s_instance;
        static FieldInfo s_creatures;
        /// <summary>
        /// s_fullLogs counts full log lines; once s_errors reaches 3 the prefix lets every call
        /// through until TurnOn resets it.
        /// </summary>
        static int s_fullLogs, s_errors;

        internal static ConfigEntry<bool> Bind(ConfigFile config) => Setting = config.Bind(Section, Key, true, Description);

        /// <summary>
        /// Example: active after 7 counted skips gives "on (7 dying 2+ star creatures let die this
        /// session)".
        /// </summary>
        internal static string Status()
        {
            if (!Active)
            {
                return State;
            }

            return "on" + (Skipped > 0 ? " (" + Skipped + " dying 2+ star creatures let die this session)" : "");
        }

        /// <summary>
        /// Compares with Active so the patch is added or removed only on a real change; off while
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
                TuneupsPlugin.Log?.LogWarning("Starred creatures can die (Jotunn): " + exception.Message +
                                              "; Jotunn works as it does on its own.");
                try
                {
                    // A throw from this second attempt is dropped, so Apply never passes an
                    // exception on.
                    TurnOff("an error (" + exception.Message + ")");
                }
                catch
                {
                }
            }
        }

        internal static bool Find(out string why)
        {
            why = null;
            Target = null;
            JotunnVersion = "?";
            try
            {
                // Any failure here leaves the version at ? and doesn't stop the search.
                if (Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info))
                {
                    if (info?.Metadata != null)
                    {
                        JotunnVersion = info.Metadata.Version.ToString();
                    }
                }
            }
            catch
            {
            }

            Type patches = OtherMods.Find(Guid, "Jotunn", TypeName);
            if (patches is null)
            {
                // Looks for Jotunn.Main to tell an absent Jotunn apart from one that lacks the
                // patch type.
                why = OtherMods.Find(Guid, "Jotunn", "Jotunn.Main") is null
                    ? "Jotunn isn't installed"
                    : "Jotunn " + JotunnVersion + " has no " + TypeName + " (made for Jotunn 2.30.2)";
                return false;
            }

            // Falls back to the assembly's version, cut to three parts, when the metadata gave
            // none.
            if (JotunnVersion == "?")
            {
                try
                {
                    JotunnVersion = patches.Assembly.GetName().Version.ToString(3);
                }
                catch
                {
                }
            }

            // The prefix's __0 and __1 expect exactly (LevelEffects, int), and it must be static
            // with a void result.
            MethodInfo method = AccessTools.DeclaredMethod(patches, MethodName, new[] { typeof(LevelEffects), typeof(int) });
            if (method is null || !method.IsStatic || method.ReturnType != typeof(void))
            {
                why = "Jotunn " + JotunnVersion + " has no " + TypeName + "." + MethodName + "(LevelEffects, int) (made for Jotunn 2.30.2)";
                return false;
            }

            // Accessors for the private m_character and m_nview fields read by NoCharacter.
            s_character = AccessTools.FieldRefAccess<LevelEffects, Character>("m_character");
            s_nview = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
            try
            {
                // Instance and Creatures are looked for on the type that encloses Patches; missing
                // ones make Customs return empty text and don't stop the patch.
                Type owner = patches.DeclaringType;
                s_instance = owner is null ? null : AccessTools.DeclaredProperty(owner, "Instance");
                s_creatures = owner is null ? null : AccessTools.DeclaredField(owner, "Creatures");
            }
            catch
            {
                s_instance = null;
                s_creatures = null;
            }

            Target = method;
            return true;
        }

        /// <summary>
        /// Resets s_errors, so switching off and on again lifts the three-error stop; Skipped and
        /// s_fullLogs keep their counts for the session.
        /// </summary>
        static void TurnOn()
        {
            if (!Find(out string why))
            {
                State = "off: " + why;
                FileLog.Setup(TuneupsPlugin.Log, "Starred creatures can die (Jotunn) not used: " + why + ".");
                return;
            }

            TuneupsPlugin.Harmony.Patch(Target,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(JotunnRagdoll), nameof(BeforeJotunn))));
            s_errors = 0;
            Active = true;
            State = "on";
            FileLog.Setup(TuneupsPlugin.Log, "Starred creatures can die (Jotunn) on: Jotunn " + JotunnVersion +
                                              "'s " + TypeName + "." + MethodName + " found; it is skipped for" +
                                              " a LevelEffects without a character (a dying creature's ragdoll)," +
                                              " so its star-equipment check can't stop the death.");
        }

        /// <summary>
        /// Active goes false before unpatching, so the prefix lets every call through even if the
        /// unpatch fails.
        /// </summary>
        static void TurnOff(string why)
        {
            Active = false;
            State = "off: " + why;
            try
            {
                if (Target is not null)
                {
                    TuneupsPlugin.Harmony.Unpatch(Target, AccessTools.Method(typeof(JotunnRagdoll), nameof(BeforeJotunn)));
                }
            }
            catch (Exception exception)
            {
                FileLog.Setup(TuneupsPlugin.Log, "Starred creatures can die (Jotunn): taking out the patch: " + exception.Message + ".");
            }
        }

        // A LevelEffects with no character, or whose character has no ZNetView: a dying creature's ragdoll.
        internal static bool NoCharacter(LevelEffects fx)
        {
            // No LevelEffects at all counts as a ragdoll, so the method is skipped for it too.
            if (fx == null)
            {
                return true;
            }

            // Without the character accessor the character counts as missing; without the ZNetView
            // accessor only a missing character counts.
            Character character = s_character is null ? null : s_character(fx);
            return character == null || (s_nview is not null && s_nview(character) == null);
        }

        // Skips Jotunn's method on a ragdoll; everything else goes through to Jotunn.
        static bool BeforeJotunn(LevelEffects __0, int __1)
        {
            // Passes through when inactive, when the setting is unbound or off, or after three
            // errors.
            if (!Active || Setting is null || !Setting.Value || s_errors >= 3)
            {
                return true;
            }

            try
            {
                if (!NoCharacter(__0))
                {
                    return true;
                }

                // Levels 1 and 2 are skipped without being counted or logged. Example: level 3 is
                // counted and logged as 2 stars.
                if (__1 > 2)
                {
                    Skipped++;
                    LogSkip(__0, __1);
                }

                return false; // no star-equipment work on a ragdoll, which has nothing to equip with
            }
            catch (Exception exception)
            {
                // The first three errors are logged, the third adding that Jotunn now runs on its
                // own; from then on every call passes through.
                if (++s_errors <= 3)
                {
                    TuneupsPlugin.Log?.LogWarning("Starred creatures can die (Jotunn): " + exception.Message +
                                                  (s_errors == 3 ? "; Jotunn works as it does on its own until you restart." : "."));
                }

                return true; // Jotunn works as it does on its own
            }
        }

        /// <summary>
        /// Example: skips one to five each get a full line, the fifth saying no more will follow,
        /// then count lines at Skipped 50, 100 and so on. Any error while logging is dropped, so it
        /// never reaches the prefix's error count.
        /// </summary>
        static void LogSkip(LevelEffects fx, int level)
        {
            try
            {
                if (s_fullLogs < FirstLogs)
                {
                    s_fullLogs++;
                    TuneupsPlugin.Log?.LogInfo("Starred creatures can die (Jotunn): skipped Jotunn's star equipment on " +
                                                Where(fx) + ", level " + level + " (" + (level - 1) + " stars)" + Customs() +
                                                ": the ragdoll has no character, so Jotunn's star-equipment check" +
                                                " would have thrown and stopped the death" +
                                                (s_fullLogs == FirstLogs
                                                    ? " (no more of these lines this session; a count every " + CountEvery +
                                                      ", and the tuneups command counts them)"
                                                    : "") + ".");
                }
                else if (Skipped % CountEvery == 0)
                {
                    TuneupsPlugin.Log?.LogInfo("Starred creatures can die (Jotunn): " + Skipped +
                                                " dying 2+ star creatures let die this session (Jotunn's star-equipment" +
                                                " check skipped on their ragdolls).");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Names the root object and, when it differs, the object itself, with the position to one
        /// decimal. Example: "Root (Child) at (12.0, 30.5, -4.0)".
        /// </summary>
        internal static string Where(LevelEffects fx)
        {
            if (fx == null)
            {
                return "nothing (no LevelEffects)";
            }

            try
            {
                Transform t = fx.transform;
                Vector3 pos = t.position;
                string name = t.root != null ? t.root.name : t.name;
                return name + (t.root != t ? " (" + t.name + ")" : "") + " at (" + N(pos.x) + ", " + N(pos.y) + ", " + N(pos.z) + ")";
            }
            catch (Exception exception)
            {
                return "a LevelEffects (name and position unknown: " + exception.GetType().Name + ")";
            }
        }

        /// <summary>
        /// Returns empty text when the instance or its collection can't be read or isn't a
        /// collection.
        /// </summary>
        static string Customs()
        {
            try
            {
                object instance = s_instance?.GetValue(null, null);
                if (instance is not null)
                {
                    ICollection custom = s_creatures?.GetValue(instance) as ICollection;
                    if (custom is not null)
                    {
                        return ", Jotunn has " + custom.Count + " custom creature" + (custom.Count == 1 ? "" : "s");
                    }
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Invariant culture keeps the decimal mark a dot whatever the player's locale.
        /// </summary>
        static string N(float v) => v.ToString("0.0", CultureInfo.InvariantCulture);
    }
}
