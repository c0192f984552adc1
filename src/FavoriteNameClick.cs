using System;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tuneups
{
    /// <summary>
    /// In TargetPortal's favorite list on the big map, a click on a favorite's name does nothing:
    /// only the little picture next to it takes you there / takes it off the list. This turns the
    /// whole row into the one button: left-click the name (or the picture) to travel to that
    /// favorite, right-click the name (or the picture) to take it off. TargetPortal does the
    /// travelling itself, with its own rules for what you may carry through. For each player.
    /// </summary>
    internal static class FavoriteNameClick
    {
        /// <summary>
        /// The key is also the name shown in the settings file, so changing it starts every player
        /// back at the default.
        /// </summary>
        internal const string Key = "Click the name to teleport";

        internal const string Description =
            "In TargetPortal's list of favorite portals (on the left side of the big map; " +
            "right-click a portal on the map to add it to the list, right-click it again to take " +
            "it off) only the small portal icon in front of each name can be clicked: a left " +
            "click on it takes you to that portal when the map opened because you walked into a " +
            "portal, and a right click takes it off the list. Clicking the name itself does " +
            "nothing. With this on, clicking the name does exactly what clicking its icon does, " +
            "so the whole entry works as a button: left-click the name to go there, right-click " +
            "the name to take it off the list. " +
            "In the Biomes view (Portal list view), the names of the other portals in the list " +
            "work the same way (a right-click adds that portal to the favorites). " +
            "TargetPortal does the travelling itself, with its own rules for what you may carry " +
            "through. " +
            "Only switches on with TargetPortal's favorites list as this was made for " +
            "(TargetPortal 1.2.7, or code exactly like it). Off: only the icon can be clicked, as " +
            "before. " +
            "Can be turned on and off while you play. Each player's own setting.";

        /// <summary>
        /// Set once by Bind; Apply reads the value passed in, so a caller decides when a change
        /// takes effect.
        /// </summary>
        internal static ConfigEntry<bool> Setting;

        /// <summary>
        /// Only Apply sets this, and only after PortalFavorites.Ready passed; anything reading it
        /// can count on TargetPortal's list being the expected one.
        /// </summary>
        internal static bool Active { get; private set; }

        /// <summary>
        /// A short readable state for status output; every path through Apply writes it, including
        /// the error path.
        /// </summary>
        internal static string State = "off: not set up yet";

        internal static ConfigEntry<bool> Bind(ConfigFile config)
        {
            Setting = config.Bind("12 - TargetPortal favorites", Key, true, Description);
            return Setting;
        }

        /// <summary>
        /// Can be called again while playing: each call either ends fully on or fully off, never
        /// half set up.
        /// </summary>
        internal static void Apply(bool on)
        {
            try
            {
                if (!on)
                {
                    // Active drops before Refresh so the rebuilt list already behaves as
                    // TargetPortal's own.
                    Active = false;
                    State = "off: turned off in the settings";
                    PortalFavorites.Refresh();
                    return;
                }

                string why;
                // Refuses to switch on unless TargetPortal's list is the one this was made for;
                // why carries the reason for the log and State.
                if (!PortalFavorites.Ready(out why))
                {
                    Active = false;
                    State = "off: " + why;
                    FileLog.Setup(TuneupsPlugin.Log, "Click the name to teleport not used: " + why + ".");
                    return;
                }

                // Active is set before Refresh, so the rebuild sees the new mode.
                Active = true;
                State = "on";
                PortalFavorites.Refresh();
                FileLog.Setup(TuneupsPlugin.Log, "Click the name to teleport on: a favorite's name in TargetPortal's list does what its icon does.");
            }
            catch (Exception ex)
            {
                // Any failure leaves the feature off, so TargetPortal's list stays untouched.
                Active = false;
                State = "off: an error (" + ex.Message + ")";
                TuneupsPlugin.Log?.LogWarning("Click the name to teleport: " + ex.Message
                    + "; TargetPortal's list is as TargetPortal makes it.");
            }
        }
    }
}
