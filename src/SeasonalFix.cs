/*
 * Makes every seasonal recipe and building piece usable all year. A postfix on the game's season
 * update turns on each group's disabled recipes and pieces and records only those in two sets, so
 * turning the setting off disables exactly those and leaves the rest as the game set them. Patch
 * runs once and the patch stays in place, so the shared flag s_on decides whether the postfix
 * acts. After a change, Refresh rebuilds the local player's recipe and piece lists, and Tick does
 * the same a few seconds after a new local player appears.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Tuneups
{
    // All seasonal items available all year.
    //
    // The game keeps the recipes and building pieces of its seasonal item groups
    // (Player.m_seasonalItemGroups, set by Player.UpdateCurrentSeason) turned off outside their
    // season. This turns every one of them on after the game sets its season, and turns off again
    // only those it turned on when the setting goes off.
    //
    // Per player.
    internal static class SeasonalFix
    {
        internal const string Section = "7 - Seasonal items";
        internal const string Key = "All seasonal items all year";
        internal const string Description =
            "The game only lets you craft and build the seasonal things (the hats, decorations and food of Yule, " +
            "Midsummer, Halloween and the other holidays) during their own weeks of the year, by your computer's " +
            "date. This makes all of them craftable and buildable all year, like any other item: you still need the " +
            "crafting station or building tool and to have found the materials. Off: as in the game, only the " +
            "current season's. Can be turned on and off while you play. In multiplayer every player who wants to " +
            "craft them needs it on; what you build from them shows for everyone. Each player's own setting.";

        internal static string State = "off: not set up yet";

        /// <summary>
        /// s_on holds the latest setting; AfterSeason and Tick check it because the postfix is
        /// never removed.
        /// </summary>
        private static bool s_patched, s_on;
        private static AccessTools.FieldRef<Player, List<SeasonalItemGroup>> s_groups;
        private static MethodInfo s_season, s_recipes, s_pieces;
        /// <summary>
        /// Only objects this code switched from disabled to enabled. Being sets, a recipe met again
        /// on a later season update is not stored twice.
        /// </summary>
        private static readonly HashSet<Recipe> s_recipesOn = new HashSet<Recipe>();
        private static readonly HashSet<Piece> s_piecesOn = new HashSet<Piece>();
        private static Player s_refreshed;     // the player whose lists include the seasonal items
        /// <summary>
        /// Zero means no wait is pending; otherwise it is the Time.time at which Tick refreshes the
        /// new local player.
        /// </summary>
        private static float s_refreshAt;

        internal static ConfigEntry<bool> Bind(ConfigFile config)
        {
            return config.Bind(Section, Key, true, Description);
        }

        internal static void Apply(bool on)
        {
            try
            {
                // Set before anything else, so the postfix follows the setting even if a later
                // step throws.
                s_on = on;
                if (on)
                {
                    if (!Patch()) return;
                    Player player = Player.m_localPlayer;
                    // Before a world is loaded there is no local player, but the prefab's Player
                    // component still carries the groups, so they can be turned on ahead. No
                    // refresh runs for it, because Unlock refreshes only the local player.
                    if (player == null && Game.instance != null && Game.instance.m_playerPrefab != null)
                        player = Game.instance.m_playerPrefab.GetComponent<Player>();
                    if (player != null) Unlock(player, "the setting was turned on");
                    else State = "on (waiting for the game to load)";
                }
                else
                {
                    // Counted before Lock empties the sets, for the log line below.
                    int r = s_recipesOn.Count, p = s_piecesOn.Count;
                    Lock();
                    State = "off: turned off in the settings";
                    if (r + p > 0)
                        FileLog.Setup(TuneupsPlugin.Log,
                            $"Seasonal items all year off: {r} recipes and {p} building pieces are seasonal again.");
                    // Rebuilds the lists so the items turned off again drop out; with no local
                    // player Refresh just returns.
                    Refresh(Player.m_localPlayer);
                }
            }
            catch (Exception e)
            {
                State = "off: an error (" + e.Message + ")";
                TuneupsPlugin.Log?.LogWarning("Seasonal items all year: " + e.Message + "; seasonal items stay as in the game.");
                // Turns back off whatever was turned on, so after an error seasonal items are as
                // in the game.
                try { Lock(); } catch { }
            }
        }

        private static bool Patch()
        {
            // Patched only once. Turning the setting off leaves the postfix in place, and
            // AfterSeason checks s_on instead.
            if (s_patched) return true;
            s_season = AccessTools.DeclaredMethod(typeof(Player), "UpdateCurrentSeason", Type.EmptyTypes);
            s_recipes = AccessTools.DeclaredMethod(typeof(Player), "UpdateKnownRecipesList", Type.EmptyTypes);
            s_pieces = AccessTools.DeclaredMethod(typeof(Player), "UpdateAvailablePiecesList", Type.EmptyTypes);
            // Only the season method and the groups field are required. The two list methods may
            // be missing; Refresh then skips them through its null-conditional calls.
            if (s_season == null || AccessTools.DeclaredField(typeof(Player), "m_seasonalItemGroups") == null)
            {
                State = "off: the game's seasons aren't what this was made for";
                FileLog.Setup(TuneupsPlugin.Log, "Seasonal items all year not used: the game's seasons aren't what this was made for.");
                return false;
            }
            s_groups = AccessTools.FieldRefAccess<Player, List<SeasonalItemGroup>>("m_seasonalItemGroups");
            TuneupsPlugin.Harmony.Patch(s_season,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(SeasonalFix), nameof(AfterSeason))));
            s_patched = true;
            return true;
        }

        // After the game's season check, which turns on only this season's recipes and pieces.
        private static void AfterSeason(Player __instance)
        {
            if (!s_on || __instance == null) return;
            try { Unlock(__instance, "the game set its season"); }
            catch (Exception e) { TuneupsPlugin.Log?.LogDebug("Seasonal items all year: " + e.Message); }
        }

        // Turns every seasonal recipe and building piece (of all seasons) on for this player.
        private static void Unlock(Player player, string when)
        {
            List<SeasonalItemGroup> groups = s_groups(player);
            if (groups == null) { State = "on (no seasons found)"; return; }
            int turnedR = 0, turnedP = 0;
            var parts = new List<string>();
            foreach (SeasonalItemGroup g in groups)
            {
                if (g == null) continue;
                int newR = 0, newP = 0;
                // Only recipes that are currently disabled are turned on and recorded. Ones the
                // game enabled for the current season stay out of the sets, so Lock leaves them
                // on. For example, a group of three recipes where one is in season and already
                // enabled gives newR = 2.
                if (g.Recipes != null)
                    foreach (Recipe recipe in g.Recipes)
                        if (recipe != null && !recipe.m_enabled) { recipe.m_enabled = true; s_recipesOn.Add(recipe); newR++; }
                if (g.Pieces != null)
                    foreach (GameObject go in g.Pieces)
                    {
                        // Each piece entry is a GameObject; entries without a Piece component are
                        // skipped.
                        Piece piece = go != null ? go.GetComponent<Piece>() : null;
                        if (piece != null && !piece.m_enabled) { piece.m_enabled = true; s_piecesOn.Add(piece); newP++; }
                    }
                turnedR += newR;
                turnedP += newP;
                if (newR + newP > 0)
                    parts.Add($"{g.name}: {newR} recipe{(newR == 1 ? "" : "s")}, " +
                              $"{newP} piece{(newP == 1 ? "" : "s")}{(g.IsInSeason() ? " (in season now)" : "")}");
            }
            // Counts the whole sets, so the numbers include items turned on by earlier calls, not
            // just this one.
            State = $"on ({s_recipesOn.Count} recipes and {s_piecesOn.Count} building pieces from {groups.Count} seasons)";
            if (turnedR + turnedP > 0)
            {
                FileLog.Info(TuneupsPlugin.Log, "Seasonal items all year on (" + when + "): " + string.Join("; ", parts) + ".");
                foreach (Recipe recipe in s_recipesOn)
                    if (recipe.m_item != null)
                        TuneupsPlugin.Log?.LogDebug("  seasonal recipe: " + recipe.m_item.name);
            }
            // Only the local player's lists are rebuilt; the prefab used before loading is not
            // refreshed.
            if (player == Player.m_localPlayer) Refresh(player);
        }

        private static void Lock()
        {
            // The null checks skip entries that are null or whose Unity object has been destroyed
            // since they were recorded.
            foreach (Recipe r in s_recipesOn) if (r != null) r.m_enabled = false;
            foreach (Piece p in s_piecesOn) if (p != null) p.m_enabled = false;
            s_recipesOn.Clear();
            s_piecesOn.Clear();
        }

        // Makes the player's recipe and building lists show the change.
        private static void Refresh(Player player)
        {
            if (player == null) return;
            // Each list method runs in its own try, so a failure in the recipe list still lets the
            // building list be rebuilt.
            try { s_recipes?.Invoke(player, null); }
            catch (Exception e) { TuneupsPlugin.Log?.LogDebug("Seasonal items all year, recipe list: " + e.Message); }
            try { s_pieces?.Invoke(player, null); }
            catch (Exception e) { TuneupsPlugin.Log?.LogDebug("Seasonal items all year, building list: " + e.Message); }
            // Marks this player as done and ends a pending wait, so Tick stops until a different
            // local player appears, and starts that one's wait afresh.
            s_refreshed = player;
            s_refreshAt = 0f;
        }

        // Per frame: when there is a local player whose lists haven't been refreshed yet (another
        // world, or a new session), they are refreshed a few seconds later.
        internal static void Tick()
        {
            if (!s_on || !s_patched) return;
            Player player = Player.m_localPlayer;
            if (player == null || player == s_refreshed) return;
            if (s_refreshAt <= 0f)            // give the player's setup a moment
            {
                // For example, a player first seen at Time.time 100 is due for a refresh at 103,
                // which runs on the first frame at or after that time.
                s_refreshAt = Time.time + 3f;
                return;
            }
            if (Time.time < s_refreshAt) return;
            Refresh(player);
            TuneupsPlugin.Log?.LogInfo($"Seasonal items all year: your crafting and building lists include {s_recipesOn.Count} seasonal recipes and {s_piecesOn.Count} seasonal pieces.");
        }
    }
}
