/*
 * Holds the settings for friend markers in the portal list on the big map and switches the feature
 * on or off, handing all marker work to PortalFavorites through FriendsChanged, Refresh and
 * ClearFriends. Bind must run first: it creates the switch, the distance and the colour entries,
 * and hooks changes of the last two to FriendsChanged. Apply takes the switch's value. Off clears
 * markers only if they were on. On first asks PortalFavorites.Ready, then has the list laid out
 * again and refreshed. FarFrom and Paint give the drawing code a clamped distance and a colour,
 * with defaults if Bind has not run.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tuneups
{
    // Shows each other player who shares their position on the map in TargetPortal's list on the big map. The
    // marker goes after the name of the portal nearest to them, in a colour of yours. Off: the list as
    // TargetPortal has it.
    internal static class FriendMarkers
    {
        /// <summary>
        /// These strings are the entry names in the config file and, in the descriptions, the names
        /// players see; the descriptions refer to each other's keys by these words.
        /// </summary>
        internal const string Key = "Show friends in the portal list";
        internal const string FarKey = "Friend near a portal within";
        internal const string ColourKey = "Friend marker colour"; // the default, see below
        /// <summary>
        /// Bounds for the distance, used both by the config's range check in Bind and by the clamp
        /// in FarFrom.
        /// </summary>
        internal const int DefaultFar = 300; // metres, default
        internal const int MinFar = 10;
        internal const int MaxFar = 10000;

        internal const string Description =
            "In TargetPortal's list of portals on the left side of the big map, each other player who" +
            " shares their position on the map (the game's own box for it on the map; the same players the" +
            " map shows with a player pin) gets a small marker right after the name of the portal nearest" +
            " to them: the game's player pin picture and their name, in small text in the colour set in" +
            " Friend marker colour. Hold the pointer over it to see how far they are from that portal" +
            " (measured on the map, sideways only). Several friends at one portal share one marker, their" +
            " names joined. A friend down in a dungeon or a cave counts where its entrance is (the game" +
            " puts dungeons high above their entrance), and the hover says so. A friend further from" +
            " every portal than Friend near a portal within" +
            " gets a faint marker, and the hover says far. When the friend's portal has no row on the screen" +
            " (in the Favorites view, or without Group portals by biome, a portal that isn't one of your" +
            " favorites; or a row scrolled out of a long list), the friend is named on one line under the" +
            " list instead, such as Floke: near 'Barn' (not a favorite), or (scroll down). A left click on a" +
            " marker does what a click on the portal's name does (Click the name to teleport: travels there" +
            " when the map opened from a portal). In the grouped list, the columns get a little wider" +
            " while a marker needs the room. Looked at again every 1.5 seconds while the big map is open, and not at all while it is closed." +
            " Only on your own screen, with the positions the game already has; nothing is saved or sent, and" +
            " your friends don't need Tuneups for it. Players who don't share their position get no marker," +
            " and you never get one yourself." +
            " Only switches on with TargetPortal's favorites list as this was made for (TargetPortal 1.2.7," +
            " or code exactly like it). Off: the list as before, without friends. Can be turned on and off" +
            " while you play. Each player's own setting.";

        internal const string FarDescription =
            "With Show friends in the portal list on: a friend further than this many metres (measured" +
            " on the map) from every portal still gets a marker at the nearest one, but a faint one, and its" +
            " hover says far. From 10 to 10000; the default 300 is about a short walk. Can be changed while" +
            " you play. Each player's own setting.";

        internal const string ColourDescription =
            "The colour of the friend markers in TargetPortal's list (red, green, blue, opacity): the player" +
            " pin picture and the names. The default, a light green (78F078FF), stands out from the" +
            " list's white names and TargetPortal's red, blue and gold portal icons. Can be changed while" +
            " you play. Each player's own setting.";
        /// <summary>
        /// The light green given in the colour description: 120, 240, 120 out of 255, fully opaque.
        /// </summary>
        internal static readonly Color DefaultColour = new Color(120f / 255f, 240f / 255f, 120f / 255f, 1f);

        internal static ConfigEntry<bool> Setting;
        internal static ConfigEntry<int> Far;
        internal static ConfigEntry<Color> Colour;
        /// <summary>
        /// True only after Apply(true) got past PortalFavorites.Ready without an error; turning off
        /// or any exception in Apply sets it false.
        /// </summary>
        internal static bool Active { get; private set; }
        /// <summary>
        /// Text for status output, always starting with on or off and then the reason.
        /// </summary>
        internal static string State = "off: not set up yet";

        /// <summary>
        /// Clamped here as well as by the config range, so the drawing code always gets 10 to
        /// 10000: a stored 5 gives 10, 20000 gives 10000. Before Bind has run it is 300.
        /// </summary>
        internal static float FarFrom => Far is null ? DefaultFar : Mathf.Clamp(Far.Value, MinFar, MaxFar);

        // The colour to draw the friend markers in (the setting, or the default if the setting can't be read).
        internal static Color Paint => Colour is null ? DefaultColour : Colour.Value;

        /// <summary>
        /// All three entries share one section. The switch gets no handler here; it is returned so
        /// the caller can pass its value to Apply.
        /// </summary>
        internal static ConfigEntry<bool> Bind(ConfigFile config)
        {
            Setting = config.Bind("12 - TargetPortal favorites", Key, true, Description);
            Far = config.Bind("12 - TargetPortal favorites", FarKey, DefaultFar,
                new ConfigDescription(FarDescription, new AcceptableValueRange<int>(MinFar, MaxFar)));
            Colour = config.Bind("12 - TargetPortal favorites", ColourKey, DefaultColour, ColourDescription);

            // A changed distance or colour has the markers laid out again.
            Far.SettingChanged += delegate { PortalFavorites.FriendsChanged(); };
            Colour.SettingChanged += delegate { PortalFavorites.FriendsChanged(); };
            return Setting;
        }

        /// <summary>
        /// Nothing here compares with the old state on the way in, so calling it with true while
        /// already on runs Ready, FriendsChanged, Refresh and the log line again.
        /// </summary>
        internal static void Apply(bool on)
        {
            try
            {
                if (!on)
                {
                    // Only a change from on to off clears the markers, so repeated off calls do no
                    // list work.
                    bool changed = Active;
                    Active = false;
                    State = "off: turned off in the settings";
                    if (changed)
                    {
                        PortalFavorites.ClearFriends();
                    }

                    return;
                }

                // Ready fills why when the list can't be used; the feature stays off and the
                // reason goes into State and the setup log.
                if (!PortalFavorites.Ready(out string why))
                {
                    Active = false;
                    State = "off: " + why;
                    FileLog.Setup(TuneupsPlugin.Log, "Show friends in the portal list not used: " + why + ".");
                    return;
                }

                Active = true;
                State = "on";
                // The friends are marked as changed before the list is refreshed, in that order.
                PortalFavorites.FriendsChanged();
                PortalFavorites.Refresh();
                FileLog.Setup(TuneupsPlugin.Log,
                    "Show friends in the portal list on: in TargetPortal's list on the big map, each other player" +
                    " who shares their position on the map gets a marker after the name of the portal nearest to" +
                    " them (or on a line under the list when that portal has no row on the screen), in " + PortalFavorites.Hex(Paint) +
                    "; faint further than " + FarFrom.ToString("0", CultureInfo.InvariantCulture) + " m from every portal; looked at every " +
                    PortalFavorites.FriendRefresh.ToString("0.#", CultureInfo.InvariantCulture) + " s while the map is open.");
            }
            catch (Exception exception)
            {
                // Any throw leaves the feature off with the message in State and a warning in the
                // log; markers already shown are not cleared on this path.
                Active = false;
                State = "off: an error (" + exception.Message + ")";
                TuneupsPlugin.Log?.LogWarning("Show friends in the portal list: " + exception.Message +
                                               "; TargetPortal's list shows no friends.");
            }
        }
    }
}
