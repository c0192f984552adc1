using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace Tuneups
{
    /// <summary>
    /// Portals in the player's TargetPortal favorite list are drawn in their own colour on the
    /// map, so they're easy to tell from the other portals: TargetPortal's portal picture in a
    /// colour the player picks (a warm gold by default), with the picture's own light and
    /// shade kept, at a size they pick (the normal size by default). The names are left alone,
    /// so they keep the game's colour. Clicking a pin is unchanged. Only on with TargetPortal's
    /// favorites list as TargetPortal 1.2.7 lays it out; without it the setting stays off and
    /// every portal pin looks the same as TargetPortal makes it. For each player.
    /// </summary>
    internal static class FavoritePins
    {
        internal const string Key = "Highlight favorite pins";
        internal const string OldKey = "Bigger favorite pins";
        internal const string ColourKey = "Favorite pin colour";
        internal const string SizeKey = "Favorite pin size";
        /// <summary>
        /// The same bounds go to AcceptableValueRange in Bind and to the clamp in Scale, so a
        /// hand-edited file can't go past them.
        /// </summary>
        internal const float MinSize = 0.5f;
        internal const float MaxSize = 3f;

        /// <summary>
        /// The default colour: a warm gold, which stands out from TargetPortal's own portal
        /// colours and from the map itself.
        /// </summary>
        internal static readonly Color DefaultColour = new Color(1f, 200f / 255f, 48f / 255f, 1f);

        internal const string Description =
            "Portals that are in your TargetPortal favorites (right-click a portal on the map to " +
            "add it to the list on the left side of the map, right-click it again to take it off) " +
            "are drawn in their own colour on the map, so they're easy to tell from the other " +
            "portals: TargetPortal's portal picture in the colour set in Favorite pin colour (a " +
            "warm gold unless you change it), with its light and shade kept, at the size set in " +
            "Favorite pin size (the normal size unless you change it). On the map that opens when " +
            "you walk into a portal, on the normal map with the portal icons shown (key P) and on " +
            "the small map in the corner. A portal goes back to TargetPortal's own picture as soon as " +
            "you take it off the favorites, and all of them do when this is turned off. The names " +
            "on the map keep the game's own colour. " +
            "Only how the pins look on your own map changes: clicking them works as before, and " +
            "nothing is saved. " +
            "Only switches on with TargetPortal's favorites list as this was made for " +
            "(TargetPortal 1.2.7, or code exactly like it). Off: every portal pin looks the same, as " +
            "TargetPortal draws it. Can be turned on and off while you play. Each player's own " +
            "setting. " +
            "(Called Bigger favorite pins before Tuneups 1.1.4; your on or off was kept.)";

        internal const string ColourDescription =
            "The colour favorite portal pins are drawn in when Highlight favorite pins is on (red, " +
            "green, blue, opacity). The portal picture takes this colour and keeps its own light and " +
            "shade; the opacity is how much of the picture's own red and blue gives way to it (FF " +
            "all of it, 80 about half, 00 none). The default, a warm gold (FFC830FF), stands out " +
            "from TargetPortal's red and blue portals and from the map itself, from the dark " +
            "forests, swamps and the blue sea to the white mountains. Can be changed while you " +
            "play. Each player's own setting.";

        internal const string SizeDescription =
            "How big favorite portal pins are drawn when Highlight favorite pins is on: 1 is the " +
            "normal size of a portal pin, 2 twice as big (the size Bigger favorite pins drew them " +
            "before Tuneups 1.1.4), from 0.5 to 3. Only the picture grows: clicking finds a pin as " +
            "before. Can be changed while you play. Each player's own setting.";

        internal static ConfigEntry<bool> Setting;

        internal static ConfigEntry<Color> Colour;

        internal static ConfigEntry<float> Size;

        internal static bool Active { get; private set; }

        internal static string State = "off: not set up yet";

        /// <summary>
        /// Before Bind has run, the default colour is used, so drawing never meets a null entry.
        /// </summary>
        internal static Color Paint => Colour == null ? DefaultColour : Colour.Value;

        /// <summary>
        /// Clamped again because the file can be edited by hand; before Bind it is the normal size,
        /// 1.
        /// </summary>
        internal static float Scale => Size == null ? 1f : Mathf.Clamp(Size.Value, MinSize, MaxSize);

        /// <summary>
        /// Bind order matters: InFile has to run before the new key is bound, and Carry after it,
        /// because Carry writes Setting.Value.
        /// </summary>
        internal static ConfigEntry<bool> Bind(ConfigFile config)
        {
            // Whether the file already sets this key has to be read before it is bound: after
            // that it is no longer among the file's unknown lines
            bool hadIt = InFile(config, Key);
            Setting = config.Bind("12 - TargetPortal favorites", Key, true, Description);
            // Runs before Colour and Size are bound, but neither of them is needed to carry the
            // old value over.
            Carry(config, hadIt);
            Colour = config.Bind("12 - TargetPortal favorites", ColourKey, DefaultColour, ColourDescription);
            Size = config.Bind("12 - TargetPortal favorites", SizeKey, 1f,
                new ConfigDescription(SizeDescription, new AcceptableValueRange<float>(MinSize, MaxSize)));
            // Colour and size changes only repaint; the on/off switch goes through Apply instead.
            Colour.SettingChanged += (s, e) => PortalFavorites.LookChanged();
            Size.SettingChanged += (s, e) => PortalFavorites.LookChanged();
            return Setting;
        }

        /// <summary>
        /// Carries the retired Bigger favorite pins setting over: if it was off and the file
        /// doesn't set Highlight favorite pins yet, that one is turned off too. The old line is
        /// dropped from the file.
        /// </summary>
        private static void Carry(ConfigFile config, bool hadIt)
        {
            try
            {
                // Reached by reflection, so when that property isn't there the result is null and
                // nothing is carried over.
                var orphans = Orphans(config);
                var oldKey = new ConfigDefinition("12 - TargetPortal favorites", OldKey);
                string text;
                // Nothing to do when the old line isn't in the file; the file is then not saved.
                if (orphans == null || !orphans.TryGetValue(oldKey, out text))
                {
                    return;
                }
                orphans.Remove(oldKey);      // so the file isn't saved with a setting that doesn't exist
                // This flag is true only when the old line's value reads "false" (ignoring case
                // and outer spaces); an empty or missing value counts as not false.
                var wasOff = string.Equals((text ?? "").Trim(), "false", StringComparison.OrdinalIgnoreCase);
                // A value the player already set for the new key is never overwritten.
                if (!hadIt & wasOff)
                {
                    // The old setting was off and the file doesn't set the new one yet
                    Setting.Value = false;
                }
                // Saving writes the file without the removed old line, so the carry-over runs only
                // once.
                config.Save();
                FileLog.Setup(TuneupsPlugin.Log, "Settings: " + OldKey + " (" + (wasOff ? "off" : "on") + ") is now " + Key
                    + " (" + (Setting.Value ? "on" : "off")
                    + (hadIt ? ", already set" : ", kept") + "); favorite portal pins are drawn in their own colour at the normal size now (Favorite pin size 2 is the old double size).");
            }
            catch (Exception ex)
            {
                // A failed carry-over only logs; the new setting keeps its default or the file's
                // value.
                TuneupsPlugin.Log?.LogWarning("Settings: couldn't carry over " + OldKey + ": " + ex.Message);
            }
        }

        /// <summary>The setting file's lines that don't match a bound setting (BepInEx's OrphanedEntries).</summary>
        internal static Dictionary<ConfigDefinition, string> Orphans(ConfigFile config)
        {
            return typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                ?.GetValue(config) as Dictionary<ConfigDefinition, string>;
        }

        /// <summary>
        /// Every failure counts as "not in the file", which lets the new key's default and any
        /// carry-over go ahead.
        /// </summary>
        internal static bool InFile(ConfigFile config, string key)
        {
            try
            {
                var orphans = Orphans(config);
                return orphans != null && orphans.ContainsKey(new ConfigDefinition("12 - TargetPortal favorites", key));
            }
            catch
            {
                return false;
            }
        }

        internal static void Apply(bool on)
        {
            try
            {
                if (!on)
                {
                    Active = false;
                    State = "off: turned off in the settings";
                    PortalFavorites.Refresh();
                    return;
                }

                string why;
                // Checked in this order and stops at the first failure, so why holds the reason
                // from the step that failed; PatchPins runs only once the game and the list are
                // ready.
                if (!PortalFavorites.GameReadyForPins(out why) || !PortalFavorites.Ready(out why) || !PortalFavorites.PatchPins(out why))
                {
                    Active = false;
                    State = "off: " + why;
                    FileLog.Setup(TuneupsPlugin.Log, "Highlight favorite pins not used: " + why + ".");
                    return;
                }

                Active = true;
                State = "on";
                PortalFavorites.Refresh();
                // Hex and the invariant culture keep the log the same on every system locale.
                FileLog.Setup(TuneupsPlugin.Log, "Highlight favorite pins on: favorite portals are drawn in "
                    + PortalFavorites.Hex(Paint) + " at size "
                    + Scale.ToString("0.##", CultureInfo.InvariantCulture) + " on the map (names keep the game's colour).");
            }
            catch (Exception ex)
            {
                Active = false;
                State = "off: an error (" + ex.Message + ")";
                TuneupsPlugin.Log?.LogWarning("Highlight favorite pins: " + ex.Message
                    + "; portal pins are as TargetPortal makes them.");
            }
        }
    }
}
