using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Tuneups
{
    // A key that turns the night on while you hold a building tool, and off again when you put the tool away or
    // press it again.
    internal static class NightViewKey
    {
        internal const string Key = "Night view with the hammer";
        internal const string Description =
            "With the hammer (or another building tool) in your hand, a key press turns your screen to a clear night, to see how your fires, torches and lamps light up " +
            "what you build; the same key again, or putting the tool away, brings back the light of the time it is. It fades over about a second. Only what you see changes: " +
            "the time of day, creatures and other players' light stay as they are. The key is set in Night view key. Off: the key does nothing. Can be turned on and off " +
            "while you play. Each player's own setting.";
        internal const string KeyKey = "Night view key";
        internal const string KeyDescription =
            "The key that turns night on and off on your screen while you hold the hammer (or another building tool), when Night view with the hammer is on. The minus key " +
            "(-) by default (the key that types - on your keyboard, or the minus on the number pad); nothing else in the game uses it. Each player's own setting.";

        /// <summary>
        /// Set only through Switch, which also tells the player and the log.
        /// </summary>
        internal static bool On { get; private set; }

        private static bool s_hadTool;
        /// <summary>
        /// Caps the "pressed but not used" lines at four, so a key held or pressed often cannot
        /// fill the log.
        /// </summary>
        private static int s_ignoredLogs;
        /// <summary>
        /// Shared by Tick and TypedMinus: at most three warnings in all.
        /// </summary>
        private static int s_failLogs;
        private static bool s_told;

        // Unity's Input System names a key by where it is on the keyboard, and Valheim reads Unity's older system, where the Minus key
        // is one fixed key wherever it prints; so the "-" on another layout can be a key the game's default leaves empty.
        // This asks the new system (when this game has it) which key types a dash, and whether it is pressed this moment
        private static PropertyInfo s_current;
        private static PropertyInfo s_wasPressed;
        private static PropertyInfo s_displayName;
        private static PropertyInfo s_minusKey;
        private static MethodInfo s_find;
        private static bool s_looked;
        private static object s_typed;
        private static float s_nextFind;

        // The tool in hand
        internal static bool HoldsBuildTool(Player p)
        {
            return p != null && p.InPlaceMode();
        }

        // Whether a text box has the keyboard right now: the console, the chat, a menu, a minimap note. The key is then left
        // for the typing, so a "-" or a name typed does not turn the night on
        internal static bool Typing()
        {
            return (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible() ||
                   Minimap.InTextInput() || Menu.IsVisible();
        }

        // Turns it on or off and tells you, in the world (top left of the screen) and in the log. Changing to what it already is does nothing
        internal static void Switch(bool on, string why)
        {
            // Asking for the state it already has logs and shows nothing.
            if (On == on) return;
            On = on;
            TuneupsPlugin.Log?.LogInfo("Night view " + (on ? "on" : "off") + " (" + why + ").");
            Player p = Player.m_localPlayer;
            // No message on "a new world": it is called there only when there is no local player.
            if (p != null && why != "a new world") p.Message(MessageHud.MessageType.TopLeft, on ? "Night view" : "Night view off");
        }

        // Once a frame, while the game world is there: follows the tool (putting it away ends the night view), and reads the key
        internal static void Tick()
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null)
                {
                    // With no local player (leaving or loading a world) the view goes back to day,
                    // and the tool is counted as put away.
                    if (On) Switch(false, "a new world");
                    s_hadTool = false;
                    return;
                }
                // A dead player counts as holding no tool, so dying ends the night view.
                bool tool = HoldsBuildTool(p) && !p.IsDead();
                if (On && !tool) Switch(false, "the building tool was put away");
                bool allowed = TuneupsPlugin.NightView != null && TuneupsPlugin.NightView.Value && DaylightFix.Active;
                // Night view ends when it can't be used any more, as the key couldn't end it then.
                if (On && !allowed) Switch(false, TuneupsPlugin.NightView == null || !TuneupsPlugin.NightView.Value ? "turned off in the settings" : DaylightFix.State);
                // Only on the frame the tool comes into hand; TellKeys itself runs once per
                // session.
                if (tool && !s_hadTool && allowed) TellKeys();
                string how = Pressed();
                if (how != null)
                {
                    // A press toggles only with the tool in hand, the setting on, DaylightFix
                    // active and no text box or menu open.
                    if (tool && allowed && !Typing()) Switch(!On, how);
                    else if (s_ignoredLogs < 4)
                    {
                        s_ignoredLogs++;
                        TuneupsPlugin.Log?.LogInfo("Night view key pressed (" + how + ") but not used: " +
                            (!tool ? "no building tool in hand" : !allowed ? (TuneupsPlugin.NightView == null || !TuneupsPlugin.NightView.Value ? "turned off in the settings" : DaylightFix.State) : "typing or a menu is open") + ".");
                    }
                }
                else if (tool && !allowed && !s_hadTool && TuneupsPlugin.NightView != null && TuneupsPlugin.NightView.Value && !DaylightFix.Active)
                    TuneupsPlugin.Log?.LogInfo("Night view can't be used: " + DaylightFix.State + ".");
                // Saved after the checks above, so "!s_hadTool" means the tool came into hand on
                // this frame.
                s_hadTool = tool;
            }
            catch (Exception e) { if (s_failLogs++ < 3) TuneupsPlugin.Log?.LogWarning("Night view: " + e); }
        }

        // What is pressed this moment, or null: the key chosen in the settings (one key, no modifier), or, when the chosen key is the
        // minus one on the main keyboard, also the key that types - on the layout in use (see the notes above)
        internal static string Pressed()
        {
            if (TuneupsPlugin.NightKey == null) return null;
            KeyboardShortcut k = TuneupsPlugin.NightKey.Value;
            if (k.MainKey == KeyCode.None) return null;
            if (k.IsDown()) return "key " + k;
            // The extra keys apply only to a plain Minus with no modifiers; any other setting
            // answers to its own key only.
            if (k.MainKey != KeyCode.Minus || k.Modifiers.Any()) return null;
            // The number pad's minus is a separate KeyCode and is not covered by the Minus
            // binding.
            if (UnityInput.Current.GetKeyDown(KeyCode.KeypadMinus)) return "the number pad's minus";
            object minus = TypedMinus();
            // Without wasPressedThisFrame the layout key is never read, even when it was found.
            if (minus != null && s_wasPressed != null && (bool)s_wasPressed.GetValue(minus, null)) return "the key that types - on this keyboard (" + KeyName(minus) + ")";
            return null;
        }

        // The input control that types "-" on the keyboard layout in use, found on the Input System (null when this game has none;
        // in which case the set key above is the only one)
        private static object TypedMinus()
        {
            try
            {
                if (!s_looked)
                {
                    // Set before the lookups, so the reflection runs once even when types or
                    // members are missing.
                    s_looked = true;
                    Type keyboard = Type.GetType("UnityEngine.InputSystem.Keyboard, Unity.InputSystem");
                    Type button = Type.GetType("UnityEngine.InputSystem.Controls.ButtonControl, Unity.InputSystem");
                    Type control = Type.GetType("UnityEngine.InputSystem.InputControl, Unity.InputSystem");
                    s_current = keyboard?.GetProperty("current", BindingFlags.Public | BindingFlags.Static);
                    s_minusKey = keyboard?.GetProperty("minusKey", BindingFlags.Public | BindingFlags.Instance);
                    s_find = keyboard?.GetMethod("FindKeyOnCurrentKeyboardLayout", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string) }, null);
                    s_wasPressed = button?.GetProperty("wasPressedThisFrame", BindingFlags.Public | BindingFlags.Instance);
                    s_displayName = control?.GetProperty("displayName", BindingFlags.Public | BindingFlags.Instance);
                    if (s_current == null || s_find == null || s_wasPressed == null)
                        TuneupsPlugin.Log?.LogInfo("Night view: the game's input system can't be asked which key types \"-\" here (" + (keyboard == null ? "no Keyboard" : s_find == null ? "no FindKeyOnCurrentKeyboardLayout" : "no wasPressedThisFrame") + "); the set key only.");
                }
                // s_wasPressed may still be null here; Pressed checks it before reading.
                if (s_current == null || s_find == null) return null;
                // Looked up at most every five seconds (keyboards do not change between presses), and this fires on every Update of the world
                if (s_typed == null || Time.unscaledTime >= s_nextFind)
                {
                    // A found control is reused for five seconds. While the result is null, the
                    // lookup runs again on every call.
                    s_nextFind = Time.unscaledTime + 5f;
                    object keyboard = s_current.GetValue(null, null);
                    s_typed = keyboard == null ? null : s_find.Invoke(keyboard, new object[] { "-" });
                }
                return s_typed;
            }
            catch (Exception e) { if (s_failLogs++ < 3) TuneupsPlugin.Log?.LogWarning("Night view: finding the \"-\" key failed: " + e.Message); s_find = null; return null; }
        }

        private static string KeyName(object control)
        {
            // Reads as the display name in quotes, then the control's own text; "none" for no
            // control.
            try { return control == null ? "none" : (s_displayName != null ? "\"" + s_displayName.GetValue(control, null) + "\" " : "") + control; }
            catch { return control == null ? "none" : control.ToString(); }
        }

        // Once, the first time a build tool is in hand with the setting on: which keys this is going to answer to (the key set,
        // and when that is minus, the key on the Minus place and the key that types it here), so a key that does not work is told
        // rather than left to be guessed at, in the log
        private static void TellKeys()
        {
            // Once per session, even if the tool is put away and taken up again.
            if (s_told) return;
            s_told = true;
            try
            {
                object typed = TypedMinus();
                // The control on the fixed Minus place, read through Keyboard.minusKey, to set
                // beside the key that types "-".
                object minusPlace = null;
                if (s_current != null && s_minusKey != null)
                {
                    object keyboard = s_current.GetValue(null, null);
                    if (keyboard != null) minusPlace = s_minusKey.GetValue(keyboard, null);
                }
                string reader = UnityInput.Current != null ? UnityInput.Current.GetType().Name : "none";
                TuneupsPlugin.Log?.LogInfo("Night view ready: key " + (TuneupsPlugin.NightKey != null ? TuneupsPlugin.NightKey.Value.ToString() : "?") +
                    " with the building tool in hand" + (TuneupsPlugin.NightKey != null && TuneupsPlugin.NightKey.Value.MainKey == KeyCode.Minus ? "; on this keyboard the Minus place is " + KeyName(minusPlace) + ", the key that types - is " + KeyName(typed) + ", and the number pad's minus works too" : "") + " (keys read by BepInEx's " + reader + ").");
            }
            catch (Exception e) { TuneupsPlugin.Log?.LogInfo("Night view ready (keys not described: " + e.Message + ")."); }
        }
    }
}
