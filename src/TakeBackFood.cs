using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Tuneups
{
    // Shift+E on a cooking station takes back the food put on last that hasn't
    // finished cooking, if it was put on by mistake: it pops off towards you,
    // as finished food does. Burnt food is left alone. Off: food stays until
    // it's cooked, as in the game.
    //
    // The food comes off in the game that owns the station: yours when you own
    // it, otherwise the owner's, which is asked by RPC. An owner without this
    // mod leaves the food on.
    //
    // The station's slots are read and written through CookingStation's own
    // methods, by reflection. If they aren't the expected ones, nothing is
    // patched and cooking stations are as in the game.
    internal static class TakeBackFood
    {
        /// <summary>
        /// Settings section and key; changing them makes a new entry in the config file, so a
        /// player's saved choice no longer applies.
        /// </summary>
        internal const string Section = "9 - Cooking";
        internal const string Key = "Take back raw food";
        internal const string Description =
            "Shift+E on a cooking station (or the oven's food hatch) takes back the food you put on last that " +
            "hasn't finished cooking, if you put on the wrong thing: it pops off towards you, as finished food " +
            "does. Finished and burnt food come off with E as always. Needs the player whose game runs the station " +
            "to have Tuneups 1.0.13 or later too. Off: food stays on until it's cooked, as in the game. Can be " +
            "turned on and off while you play. Each player's own setting.";

        internal static bool Active { get; private set; }

        internal static ConfigEntry<bool> Bind(ConfigFile config)
        {
            // On by default; the returned entry is what the caller passes to Apply when it
            // changes.
            return config.Bind(Section, Key, true, Description);
        }

        /// <summary>
        /// Every game that registers this name on a station answers it, so the name has to match
        /// across players running this mod.
        /// </summary>
        internal const string Rpc = "sylero_Tuneups_TakeBack";

        /// <summary>
        /// Counts take-backs done in this game, that is, only on stations this game owns.
        /// </summary>
        internal static int Taken;

        // Whether the prefix and postfixes have been applied. Applying again,
        // when the setting is turned on after being off, only changes Active.
        private static bool s_patched;

        // CookingStation's fields, methods and enum, fetched once. If any of
        // them isn't the expected one, nothing is patched.
        private static FieldInfo s_nview;
        /// <summary>
        /// GetSlot and SetSlot are only checked to take five parameters; the shape of the argument
        /// arrays below rests on that.
        /// </summary>
        private static MethodInfo s_getSlot;
        private static MethodInfo s_setSlot;
        private static MethodInfo s_getConversion;
        /// <summary>
        /// Fetched only to turn the 0 status into the enum when calling SetSlot.
        /// </summary>
        private static Type s_status;                    // CookingStation.Status

        // How many times this logged, and how many times it failed.
        private static int s_logs;
        /// <summary>
        /// Both counters cap logging: 20 info lines and 3 warnings, so a failing station can't fill
        /// the log every frame.
        /// </summary>
        private static int s_errors;

        internal static void Apply(bool on)
        {
            try
            {
                // Harmony patches are applied only once. Turning the setting off leaves them in
                // place and only clears Active, which every patch checks first.
                if (!s_patched)
                {
                    string why;
                    if (!Find(out why))
                    {
                        // Find failed, so Active stays as it was (false unless an earlier Apply
                        // succeeded) and nothing is patched.
                        State = "off: " + why;
                        FileLog.Setup(TuneupsPlugin.Log, "Take back raw food not used: " + why + ".");
                        return;
                    }

                    Harmony h = TuneupsPlugin.Harmony;
                    h.Patch(AccessTools.DeclaredMethod(typeof(CookingStation), "Awake"),
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(TakeBackFood), nameof(AfterAwake))));
                    h.Patch(AccessTools.DeclaredMethod(typeof(CookingStation), "Interact"),
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(TakeBackFood), nameof(BeforeInteract))));
                    h.Patch(AccessTools.DeclaredMethod(typeof(CookingStation), "GetHoverText"),
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(TakeBackFood), nameof(AfterHover)))
                            {priority = Priority.Last});

                    // The oven's food hatch, the station's other place for food.
                    h.Patch(AccessTools.DeclaredMethod(typeof(Switch), "Interact"),
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(TakeBackFood), nameof(BeforeHatch))));
                    h.Patch(AccessTools.DeclaredMethod(typeof(Switch), "GetHoverText"),
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(TakeBackFood), nameof(AfterHatchHover)))
                            {priority = Priority.Last});

                    // Set only after all five patches went on, so a throw partway through leaves
                    // it false and the catch removes the patches already applied.
                    s_patched = true;
                }

                // Active is set only after patching succeeds; until then every patch would return
                // at once anyway.
                Active = on;
                State = on ? "on" : "off: turned off in the settings";
                FileLog.Setup(TuneupsPlugin.Log,
                    "Take back raw food " + (on ? "on: Shift+E on a cooking station takes back food that isn't " +
                    "cooked yet." : "off."));
            }
            catch (Exception e)
            {
                Active = false;
                State = "off: an error (" + e.Message + ")";
                TuneupsPlugin.Log?.LogWarning("Take back raw food: " + e.Message + "; cooking stations are as in the game.");
                // Only a failed first patching is undone; once patched, an error just turns the
                // feature off.
                if (!s_patched) Unpatch();
            }
        }

        private static void Unpatch()
        {
            // Removes only this class's own patch from each method, leaving other mods' patches on
            // the same methods in place.
            var patches = new (MethodInfo orig, string patch)[]
            {
                (AccessTools.DeclaredMethod(typeof(CookingStation), "Awake"), nameof(AfterAwake)),
                (AccessTools.DeclaredMethod(typeof(CookingStation), "Interact"), nameof(BeforeInteract)),
                (AccessTools.DeclaredMethod(typeof(CookingStation), "GetHoverText"), nameof(AfterHover)),
                (AccessTools.DeclaredMethod(typeof(Switch), "Interact"), nameof(BeforeHatch)),
                (AccessTools.DeclaredMethod(typeof(Switch), "GetHoverText"), nameof(AfterHatchHover)),
            };
            foreach (var v in patches)
            {
                try
                {
                    // Each removal is tried on its own, so one failure doesn't stop the rest.
                    if (v.orig != null)
                        TuneupsPlugin.Harmony.Unpatch(v.orig, AccessTools.Method(typeof(TakeBackFood), v.patch));
                }
                catch { }
            }
        }

        // ---------------------------------------------------------------
        // The game's cooking stations: their view, slots, status enum and
        // item conversions, and the methods that are patched, must all be
        // there with the expected shapes.
        // ---------------------------------------------------------------

        internal static bool Find(out string why)
        {
            why = null;
            Type t = typeof(CookingStation);
            s_nview = AccessTools.DeclaredField(t, "m_nview");
            s_status = t.GetNestedType("Status", BindingFlags.Public | BindingFlags.NonPublic);
            s_getSlot = AccessTools.DeclaredMethod(t, "GetSlot");
            s_setSlot = AccessTools.DeclaredMethod(t, "SetSlot");
            s_getConversion = AccessTools.DeclaredMethod(t, "GetItemConversion", new[] {typeof(string)});
            // Interact is looked up by its exact parameters, because BeforeInteract's parameter
            // names have to match that overload.
            if (s_nview == null || s_status == null || s_getSlot == null || s_setSlot == null ||
                s_getConversion == null || s_getSlot.GetParameters().Length != 5 ||
                s_setSlot.GetParameters().Length != 5 ||
                AccessTools.DeclaredMethod(t, "Interact", new[] {typeof(Humanoid), typeof(bool), typeof(bool)}) == null ||
                AccessTools.DeclaredMethod(t, "Awake") == null ||
                AccessTools.DeclaredMethod(t, "GetHoverText") == null)
            {
                why = "the game's cooking stations aren't what this was made for";
                return false;
            }
            return true;
        }

        private static ZNetView View(CookingStation st)
        {
            return s_nview.GetValue(st) as ZNetView;
        }

        // GetSlot's arguments after the index are out: item, cooked time,
        // CookingStation.Status and whether it was cheated. Done by reflection.
        private static void Slot(CookingStation st, int i, out string item, out float cooked, out int status,
            out bool cheated)
        {
            // The out arguments come back in this array; a[2] and a[4] start as values of the
            // right type so the unboxing casts below can't meet null.
            object[] a = {i, null, 0f, null, false};
            s_getSlot.Invoke(st, a);
            item = a[1] as string ?? "";
            cooked = (float)a[2];
            // The status enum arrives boxed; a null is taken as 0, the not-yet-done status.
            status = a[3] != null ? Convert.ToInt32(a[3]) : 0;
            cheated = (bool)a[4];
        }

        // The slot holding the food put on last that hasn't finished cooking,
        // i.e. the one with the lowest cooked time whose status is still 0 and
        // whose item the station can cook. -1 if there is none.
        internal static int NewestRaw(CookingStation st, out string item, out float cooked, out bool cheated)
        {
            item = "";
            cooked = 0f;
            cheated = false;
            int best = -1;
            // An empty result with no item is how "nothing to take back" is told apart.
            if (st == null || st.m_slots == null) return -1;
            for (int i = 0; i < st.m_slots.Length; i++)
            {
                Slot(st, i, out string name, out float time, out int status, out bool cht);
                // A status other than 0 means done or burnt, which E already handles, so only
                // status 0 is a candidate.
                if (name.Length == 0 || status != 0) continue;
                if (s_getConversion.Invoke(st, new[] {name}) == null) continue;   // not food the station cooks
                // The lowest cooked time is taken as the food put on last. With slots at 12 s and
                // 3 s, the 3 s slot wins; on a tie the lower index is kept.
                if (best < 0 || time < cooked) { best = i; item = name; cooked = time; cheated = cht; }
            }
            return best;
        }

        // Registers the take-back RPC on each station as it wakes.
        private static void AfterAwake(CookingStation __instance)
        {
            try
            {
                ZNetView nview = View(__instance);
                if (nview != null && nview.IsValid())
                {
                    CookingStation st = __instance;
                    // The handler captures this station, so the RPC always acts on the station it
                    // was registered for.
                    nview.Register<Vector3>(Rpc, (sender, userPoint) => TakeOff(st, sender, userPoint));
                }

                // Remembers the food hatch the station has, so that the hatch's
                // own Interact and hover can find its station. Hatches of stations unloaded since
                // are forgotten first, so the table holds only loaded ones.
                foreach (Switch old in new List<Switch>(s_hatches.Keys))
                    if (old == null || s_hatches[old] == null) s_hatches.Remove(old);
                if (__instance.m_addFoodSwitch != null) s_hatches[__instance.m_addFoodSwitch] = __instance;
            }
            catch (Exception e)
            {
                if (s_errors++ < 3)
                    TuneupsPlugin.Log?.LogWarning("Take back raw food, setting up a station: " + e.Message);
            }
        }
        private static bool BeforeInteract(CookingStation __instance, Humanoid user, bool hold, bool alt,
            ref bool __result)
        {
            // A station with a food hatch is left to BeforeHatch, so the station itself shows no
            // line and takes no key for it.
            if (!Active || hold || !alt || __instance.m_addFoodSwitch != null) return true;

            if (!Ask(__instance, user)) return true;
            // When Ask handles it, the game's Interact is skipped and the press counts as used.
            __result = true;
            return false;
        }

        // Shift+E on the oven's food hatch, for the station it belongs to.
        private static bool BeforeHatch(Switch __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Only Shift+E on a tap: holding E, or plain E, goes to the game as usual.
            if (!Active || hold || !alt || __instance == null ||
                !s_hatches.TryGetValue(__instance, out CookingStation st) || st == null) return true;

            if (!Ask(st, character)) return true;
            __result = true;
            return false;
        }

        // Asks the station's owner to take back the newest raw food. False lets
        // the game's own Interact run.
        private static bool Ask(CookingStation st, Humanoid user)
        {
            try
            {
                // Only the local player asks; another humanoid, or a remote player's interaction,
                // falls through to the game.
                if (!(user is Player p) || p != Player.m_localPlayer) return false;
                // With nothing raw on the station, plain game behaviour follows.
                if (NewestRaw(st, out string item, out _, out _) < 0) return false;

                // A ward that doesn't let this player in stops it here.
                if (!PrivateArea.CheckAccess(st.transform.position, 0f, true, false)) return true;

                ZNetView nview = View(st);
                if (nview == null || !nview.IsValid()) return false;

                // The RPC goes to the station's owner, including this game when it is the owner;
                // only the owner's TakeOff acts. An owner without this mod has no handler, and the
                // food stays on.
                nview.InvokeRPC(Rpc, p.transform.position);
                if (!nview.IsOwner() && s_logs++ < 20)
                    TuneupsPlugin.Log?.LogInfo("Take back raw food: asked the game that runs the " + st.m_name +
                        " to take back " + item + ".");
                return true;
            }
            catch (Exception e)
            {
                if (s_errors++ < 3) TuneupsPlugin.Log?.LogWarning("Take back raw food: " + e.Message);
                return false;
            }
        }

        private static void TakeOff(CookingStation st, long sender, Vector3 userPoint)
        {
            try
            {
                ZNetView nview = View(st);
                // Any game but the owner's returns, so the slot is emptied and the item made in
                // one game only, never twice.
                if (st == null || nview == null || !nview.IsValid() || !nview.IsOwner()) return;

                // Chosen again here on the owner's own slot data, which may differ from what the
                // asking player saw.
                int idx = NewestRaw(st, out string item, out float cooked, out bool cheated);
                if (idx < 0) return;

                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
                // An item name with no prefab is left on the station rather than cleared, so no
                // food is lost.
                if (prefab == null)
                {
                    if (s_errors++ < 3)
                        TuneupsPlugin.Log?.LogWarning("Take back raw food: there is no item called " + item +
                            "; left on the " + st.m_name + ".");
                    return;
                }

                // SetSlot(i, "", 0, Status 0, false), then the visual.
                s_setSlot.Invoke(st, new object[] {idx, "", 0f, Enum.ToObject(s_status, 0), false});
                // SetSlot doesn't redraw the slot on other clients, so every game is told the slot
                // is now empty.
                nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", new object[] {idx, ""});

                Vector3 pos; Vector3 forward;
                if (st.m_spawnPoint != null)
                {
                    pos = st.m_spawnPoint.position;
                    forward = st.m_spawnPoint.forward;
                }
                else
                {
                    Vector3 slot = st.m_slots[idx].position;
                    Vector3 dir = userPoint - slot;
                    dir.y = 0f;
                    // The drop goes towards the player, flat on the ground. When the player is
                    // right above the slot, the direction is near zero, so the station's own
                    // forward is used.
                    forward = dir.sqrMagnitude > 0.000001f ? dir.normalized : st.transform.forward;
                    // Half a metre from the slot, towards the player.
                    pos = slot + forward * 0.5f;
                }

                GameObject drop = UnityEngine.Object.Instantiate(prefab, pos,
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
                ItemDrop di = drop.GetComponent<ItemDrop>();
                // Passes on the cheated flag read from the slot.
                if (di != null) ItemDrop.OnCreateNew(di, cheated);
                Rigidbody rb = drop.GetComponent<Rigidbody>();
                // Same push the station gives finished food, so it pops off the same way.
                if (rb != null) rb.linearVelocity = forward * st.m_spawnForce;

                if (st.m_pickEffector != null)
                    st.m_pickEffector.Create(pos, Quaternion.identity, null, 1f, -1);

                Taken++;
                if (s_logs++ < 20)
                    TuneupsPlugin.Log?.LogInfo("Take back raw food: " + item + " taken off the " + st.m_name + " at (" +
                        st.transform.position.x.ToString("0", CultureInfo.InvariantCulture) + ", " +
                        st.transform.position.z.ToString("0", CultureInfo.InvariantCulture) + ") from slot " +
                        idx + " after " + cooked.ToString("0.#", CultureInfo.InvariantCulture) + " s of cooking.");
            }
            catch (Exception e)
            {
                if (s_errors++ < 3)
                    TuneupsPlugin.Log?.LogWarning("Take back raw food, taking it off: " + e.Message);
            }
        }

        private static void AfterHover(CookingStation __instance, ref string __result)
        {
            // Skips an empty hover text, so no line is added where the game shows none.
            if (!Active || string.IsNullOrEmpty(__result) || __instance == null || __instance.m_addFoodSwitch != null) return;
            __result += Line(__instance);
        }

        private static void AfterHatchHover(Switch __instance, ref string __result)
        {
            // The hatch line is added even to an empty result, unlike the station's own hover.
            if (!Active || __instance == null || !s_hatches.TryGetValue(__instance, out CookingStation st) ||
                st == null) return;
            __result += Line(st);
        }

        // The hover line for the food that can be taken back, "" if there is
        // none; the keys are written as the game's own key names, localized.
        private static string Line(CookingStation st)
        {
            try
            {
                // No line when nothing can be taken back, so the hover stays as in the game.
                if (NewestRaw(st, out string name, out _, out _) < 0) return "";

                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Uses the item's shared name token so Localize below can translate it, falling
                // back to the prefab name.
                string shown = item != null && item.m_itemData?.m_shared != null ? item.m_itemData.m_shared.m_name : name;

                // $KEY_ tokens become the player's own key bindings once localized.
                string text = "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Take back " + shown;
                return Localization.instance != null ? Localization.instance.Localize(text) : text;
            }
            catch (Exception e)
            {
                if (s_errors++ < 3) TuneupsPlugin.Log?.LogWarning("Take back raw food, hover: " + e.Message);
                return "";
            }
        }

        internal static string State = "off: not set up yet";

        // Which of the oven's food hatches belongs to which station, noted
        // when the station wakes.
        private static readonly Dictionary<Switch, CookingStation> s_hatches =
            new Dictionary<Switch, CookingStation>();
    }
}
