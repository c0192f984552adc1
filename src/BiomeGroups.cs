using System;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tuneups
{
    /// <summary>
    /// TargetPortal's list of favorites on the big map, shown grouped under the names of the
    /// biomes, in two views: Favorites (only the portals you picked, each biome's in your own
    /// saved order) and Biomes (every portal on the map, grouped the same way, your favorites
    /// coming first in each biome, the rest by name). The list's height, its number of columns
    /// and its text size are settings of their own; a list longer than its columns scrolls.
    /// Only switches on with TargetPortal's favorites list as this was made for. Can be turned
    /// on and off while you play. Each player's own setting.
    /// </summary>
    internal static class BiomeGroups
    {
        internal const string Key = "Group portals by biome";
        internal const string ViewKey = "Portal list view";
        internal const string OldShowAllKey = "Show all portals in the list";

        internal const string Description =
            "TargetPortal's list on the left side of the big map shows your favorite portals " +
            "(right-click a portal on the map to add it to the list, right-click it again to take it " +
            "off), in the order you saved them, in one short column. With this on, the list is grouped " +
            "under the names of the biomes, the biomes in the game's order (Meadows, Black Forest, " +
            "Swamp, Mountains, Plains, Mistlands, Ashlands, Deep North, Ocean), fills most of the " +
            "map's height (Portal list height) and goes on in a second column when it's longer " +
            "(Portal list columns). Its top line, Favorites | Biomes, shows the view in bold; " +
            "click it to switch. " +
            "Favorites: only your favorites, each biome's in your own saved order. " +
            "Biomes: every portal on the map; in each biome your favorites come first, in your saved " +
            "order, with their icon in the favorite pin colour, then the others by name. Biomes with " +
            "no portals in the view get no heading. " +
            "A portal's biome is the one at its spot on the map (a portal down in a dungeon counts as " +
            "the biome above it). Drag a favorite up or down (Reorder portal favorites) to change its " +
            "place among the favorites of its biome; it never moves into another biome. Every portal " +
            "in the list works as in TargetPortal's own list: left-click its icon (or its name, with " +
            "Click the name to teleport on) to travel there when the map opened because you walked " +
            "into a portal, right-click it to add it to the favorites or take it off. The biome " +
            "headings do nothing when clicked. " +
            "When even the columns are full, the list shows what fits and says how many more are " +
            "above or below: turn the mouse wheel with the pointer over the list (the map doesn't " +
            "zoom then), or click that line. " +
            "Only switches on with TargetPortal's favorites list as this was made for (TargetPortal " +
            "1.2.7, or code exactly like it). " +
            "Off: the list shows your favorites in your saved order, without headings, as TargetPortal " +
            "does. Can be turned on and off while you play. Each player's own setting.";

        internal const string ViewDescription =
            "The view TargetPortal's list opens in, with Group portals by biome on. Favorites: only " +
            "your favorites, under the name of their biome, each biome's in your saved order. Biomes: " +
            "every portal on the map under its biome; in each biome your favorites come first, in your " +
            "saved order, with their icon in the favorite pin colour (as on the map), then the others " +
            "by name. Click the list's top line (Favorites | Biomes) to switch: the view you switch to " +
            "is kept here, so the list opens in it next time. Takes the place of Show all portals in " +
            "the list (Tuneups 1.1.6): on became Biomes. Can be changed while you play. Each player's " +
            "own setting.";

        internal const string HeightKey = "Portal list height";
        internal const string ColumnsKey = "Portal list columns";
        internal const string TextKey = "Portal list text size";

        internal const string HeightDescription =
            "How much of the big map's height TargetPortal's list may use, in percent (40 to 100), " +
            "centred on the map's middle, with Group portals by biome on. It stays clear of the map's " +
            "own pin icons, hints and names on its side. Rows that don't fit go on in the next column " +
            "(Portal list columns), and only when those are full does the list scroll. Can be changed " +
            "while you play. Each player's own setting.";

        internal const string ColumnsDescription =
            "The most columns TargetPortal's list uses (1 to 4), with Group portals by biome on: the " +
            "rows fill the first column from the top, then the next. It uses fewer when the rows fit. " +
            "When these are full too, the list scrolls (the mouse wheel over it, or a click on its " +
            "more line). Can be changed while you play. Each player's own setting.";

        internal const string TextDescription =
            "The size of the list's names and icons, in percent of TargetPortal's own (50 to 150), " +
            "with Group portals by biome on. Smaller fits more rows in each column. Can be changed " +
            "while you play. Each player's own setting.";

        internal static ConfigEntry<bool> Setting;
        /// <summary>
        /// Stored in the file by the enum member's name, so renaming Favorites or Biomes makes
        /// older files fall back to the default.
        /// </summary>
        internal static ConfigEntry<ListView> ViewSetting;
        internal static ConfigEntry<int> HeightSetting;
        internal static ConfigEntry<int> ColumnsSetting;
        internal static ConfigEntry<int> TextSetting;

        /// <summary>
        /// Shared by the SettingChanged handler and Switch, so view-switch log lines stop at about
        /// 20 per session.
        /// </summary>
        private static int s_switchLogs;

        internal enum ListView { Favorites, Biomes }

        internal static bool Active { get; private set; }

        internal static string State = "off: not set up yet";

        /// <summary>
        /// Before Bind, this falls back to Favorites, the same as the setting's default.
        /// </summary>
        internal static ListView CurrentView =>
            ViewSetting == null ? ListView.Favorites : ViewSetting.Value;

        /// <summary>TargetPortal's list's height as the player chose it (40 to 100 percent).</summary>
        internal static float HeightShare =>
            HeightSetting == null ? 0.85f : Mathf.Clamp(HeightSetting.Value, 40, 100) / 100f;

        /// <summary>The chosen number of columns (1 to 4).</summary>
        internal static int Columns =>
            ColumnsSetting == null ? 2 : Math.Max(1, Math.Min(4, ColumnsSetting.Value));

        /// <summary>The names' and icons' size (50 to 150 percent, as a factor).</summary>
        internal static float TextScale =>
            TextSetting == null ? 1f : Mathf.Clamp(TextSetting.Value, 50, 150) / 100f;

        internal static ConfigEntry<bool> Bind(ConfigFile config)
        {
            Setting = config.Bind("12 - TargetPortal favorites", Key, true, Description);
            // Whether the file already picks a view has to be read before the view is bound:
            // after that it is no longer among the file's unknown lines
            bool hadIt = FavoritePins.InFile(config, ViewKey);
            ViewSetting = config.Bind("12 - TargetPortal favorites", ViewKey, ListView.Favorites, ViewDescription);
            // Runs after ViewSetting is bound, because it writes ViewSetting.Value.
            Carry(config, hadIt);
            HeightSetting = config.Bind("12 - TargetPortal favorites", HeightKey, 85,
                new ConfigDescription(HeightDescription, new AcceptableValueRange<int>(40, 100)));
            ColumnsSetting = config.Bind("12 - TargetPortal favorites", ColumnsKey, 2,
                new ConfigDescription(ColumnsDescription, new AcceptableValueRange<int>(1, 4)));
            TextSetting = config.Bind("12 - TargetPortal favorites", TextKey, 100,
                new ConfigDescription(TextDescription, new AcceptableValueRange<int>(50, 150)));
            // Also fires when Carry or Switch set the value, so the list gets rebuilt after either
            // one.
            ViewSetting.SettingChanged += (s, e) =>
            {
                // The counter goes up on every change, but past 20 only the logging stops; the
                // rebuild still runs.
                if (s_switchLogs++ < 20)
                {
                    TuneupsPlugin.Log?.LogInfo("Portal list view: " + CurrentView
                        + (Active ? "." : " (once Group portals by biome is on)."));
                }
                PortalFavorites.Refresh();
            };
            // Height, columns and text size only change the layout, so a relayout is enough and
            // the rows are not rebuilt.
            HeightSetting.SettingChanged += (s, e) => PortalFavorites.Relayout();
            ColumnsSetting.SettingChanged += (s, e) => PortalFavorites.Relayout();
            TextSetting.SettingChanged += (s, e) => PortalFavorites.Relayout();
            return Setting;
        }

        /// <summary>
        /// The retired "Show all portals in the list" becomes the starting view (on became
        /// Biomes, off became Favorites) unless the file already picked a view. The old line is
        /// dropped from the file.
        /// </summary>
        private static void Carry(ConfigFile config, bool hadIt)
        {
            try
            {
                var orphans = FavoritePins.Orphans(config);
                var oldKey = new ConfigDefinition("12 - TargetPortal favorites", OldShowAllKey);
                string text;
                if (orphans == null || !orphans.TryGetValue(oldKey, out text))
                {
                    return;
                }
                orphans.Remove(oldKey);
                // Only the text "true" (ignoring case and outer spaces) counts as on; anything
                // else gives Favorites.
                var wasOn = string.Equals((text ?? "").Trim(), "true", StringComparison.OrdinalIgnoreCase);
                // A view the file already picks wins over the old setting.
                if (!hadIt)
                {
                    ViewSetting.Value = wasOn ? ListView.Biomes : ListView.Favorites;
                }
                // Saving drops the old line from the file, so this happens only once.
                config.Save();
                FileLog.Setup(TuneupsPlugin.Log, "Settings: " + OldShowAllKey + " (" + (wasOn ? "on" : "off") + ") is now " + ViewKey
                    + " (" + ViewSetting.Value + (hadIt ? ", already set" : "")
                    + "); click the list's top line to switch between Favorites and Biomes.");
            }
            catch (Exception ex)
            {
                TuneupsPlugin.Log?.LogWarning("Settings: couldn't carry over " + OldShowAllKey + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Switching the view by hand (clicking the list's top line): the other view is kept in
        /// Portal list view, whose SettingChanged then rebuilds the list.
        /// </summary>
        /// <param name="how">How the view was switched, for the log.</param>
        internal static void Switch(string how)
        {
            // Before Bind there is nothing to switch, so a click does nothing.
            if (ViewSetting == null)
            {
                return;
            }
            var other = CurrentView == ListView.Biomes ? ListView.Favorites : ListView.Biomes;
            if (s_switchLogs < 20)
            {
                TuneupsPlugin.Log?.LogInfo("Portal favorites: view switched to " + other + " (" + how + "; kept in " + ViewKey + ").");
            }
            s_switchLogs++;
            ViewSetting.Value = other;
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
                if (!PortalFavorites.Ready(out why))
                {
                    Active = false;
                    State = "off: " + why;
                    FileLog.Setup(TuneupsPlugin.Log, "Group portals by biome not used: " + why + ".");
                    return;
                }

                // Without the mouse wheel the list still works; the log says why
                string wheel;
                // Failing here is not fatal: the list still turns on and scrolls only by clicking
                // its more line.
                if (!PortalFavorites.PatchWheel(out wheel))
                {
                    TuneupsPlugin.Log?.LogWarning("Group portals by biome: " + wheel
                        + "; a list longer than its columns moves only with a click on its more line.");
                }

                // As in the other features, Active is set before Refresh so the rebuild already
                // uses the grouped layout.
                Active = true;
                State = "on";
                PortalFavorites.Refresh();
                FileLog.Setup(TuneupsPlugin.Log, "Group portals by biome on: TargetPortal's list opens in the "
                    + CurrentView + " view (click its top line to switch), " + HeightSetting?.Value + "% of the map's height, at most "
                    + Columns + (Columns == 1 ? " column" : " columns") + ", text " + TextSetting?.Value + "%.");
            }
            catch (Exception ex)
            {
                Active = false;
                State = "off: an error (" + ex.Message + ")";
                TuneupsPlugin.Log?.LogWarning("Group portals by biome: " + ex.Message
                    + "; TargetPortal's list is as TargetPortal makes it.");
            }
        }
    }
}
