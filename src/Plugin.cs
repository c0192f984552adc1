/*
 * Sets up and reports a set of independent game tweaks, and holds one of them, a fix for a
 * devcommands find command. Awake binds each setting and subscribes its change event to the
 * matching fix's Apply. Start applies every fix once from the saved values, then registers the
 * console command and starts a coroutine. That coroutine waits a frame, applies the fixes that
 * hook other mods' own setup, and logs how many tweaks are on. StatusLines builds one line per fix
 * from live state; the console command and that count both read it. FindDistanceFix finds Server
 * Devcommands' find handler by scanning its IL for a fixed message, reads its default result
 * count, and adds a Harmony prefix that appends the local player's position to the search.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Tuneups
{
    /// <summary>
    /// Small fixes, each taking its own line in the settings file.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("vapok.mods.adventurebackpacks", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("server_devcommands", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MK_BetterUI", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("meldurson.valheim.PortablePals", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.blacksmithingexpanded", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.targetportal", BepInDependency.DependencyFlags.SoftDependency)]
    public class TuneupsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony ID in Awake, so the fixes patch and unpatch through one shared
        /// Harmony instance.
        /// </summary>
        public const string Guid = "sylero.Tuneups";
        public const string Name = "Tuneups";
        public const string Version = "1.1.16";

        /// <summary>
        /// Set at the start of Awake; most callers write Log?. so a call made before then does
        /// nothing instead of throwing.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Kept static so StatusLines, LightNeeded and the change handlers can read current values;
        /// several other settings are bound inside their own fix classes and reached through those
        /// classes instead.
        /// </summary>
        internal static ConfigEntry<bool> BackpacksFix;
        internal static ConfigEntry<bool> FindFix;
        internal static ConfigEntry<int> TrinketSlots;
        internal static ConfigEntry<bool> HudFix;
        internal static ConfigEntry<bool> Daylight;
        internal static ConfigEntry<bool> SideSnap;
        internal static ConfigEntry<bool> DaylightBuildCamera;
        internal static ConfigEntry<bool> PalStoneGlow;
        internal static ConfigEntry<bool> NightView;
        internal static ConfigEntry<KeyboardShortcut> NightKey;
        internal static ConfigEntry<bool> Seasonal;
        internal static ConfigEntry<bool> ExtraElement;
        internal static ConfigEntry<bool> CookTime;
        internal static ConfigEntry<bool> TakeBack;
        internal static ConfigEntry<bool> AllDamage;
        internal static ConfigEntry<AllDamageUpgrade.EveryTypeGets> AllDamageMode;
        internal static ConfigEntry<bool> Rested;
        /// <summary>
        /// Created once in Awake; FindDistanceFix below patches and unpatches its find handler
        /// through this instance.
        /// </summary>
        internal static Harmony Harmony;

        /// <summary>
        /// Only binds settings and subscribes to changes; no fix is applied here, because the first
        /// Apply of each fix waits for Start. BepInEx's Bind returns the value saved in the config
        /// file when one exists, so each default applies only to a new file.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Harmony = new Harmony(Guid);
            BackpacksFix = Config.Bind("1 - Adventure Backpacks", "Faster backpack check", true,
                "Makes Adventure Backpacks' backpack check skip everything that can't be a backpack. At a big " +
                "base that check runs thousands of times a frame; this saves a few milliseconds each frame. " +
                "Same results; nothing is saved or changed. Only switches on for Adventure Backpacks 2.2.10's " +
                "check (or one exactly like it), and switches itself off until you restart the game if anything " +
                "doesn't add up. Adventure Backpacks 2.3.2 makes the same skip in its own check, so with it " +
                "this stays off (not needed; the log and the tuneups console command say so). Can be turned on " +
                "and off while you play. Each player's own setting.");
            // The handler passes the new value, and Apply handles both directions, so turning the
            // setting off later undoes the fix.
            BackpacksFix.SettingChanged += (s, e) => AdventureBackpacksFix.Apply(BackpacksFix.Value);
            FindFix = Config.Bind("2 - Server Devcommands", "Find distance from you", true,
                "When you play alone or host, Server Devcommands' find (find boar) measures from the middle of " +
                "the world. This makes it measure from you, so the closest come first. A position you type " +
                "yourself is kept. Only the find command is touched. Can be turned on and off while you play. " +
                "Each player's own setting.");
            FindFix.SettingChanged += (s, e) => FindDistanceFix.Apply(FindFix.Value);
            // The trinket slot entry is bound by its fix class, which then supplies the section,
            // default and description.
            TrinketSlots = TrinketSlotsFix.Bind(Config);
            // The slot fix is re-applied before the extra-slots tweak, the same order Start uses;
            // the string passed to the second call is the reason it is given.
            TrinketSlots.SettingChanged += (s, e) =>
            {
                TrinketSlotsFix.Apply(TrinketSlots.Value);
                TrinketAzuSlots.Apply("Trinket slots changed");
            };
            // Bind returns the entry itself, so the handler is attached without keeping a field.
            TrinketAzuSlots.Bind(Config).SettingChanged += (s, e) => TrinketAzuSlots.Apply("setting changed");
            HudFix = BetterUIHudFix.Bind(Config);
            HudFix.SettingChanged += (s, e) => BetterUIHudFix.Apply(HudFix.Value);
            Daylight = DaylightFix.Bind(Config);
            // Passes LightNeeded rather than Daylight.Value because night view uses the same
            // lighting fix: with daylight off and night view on, LightNeeded is still true and the
            // fix stays in.
            Daylight.SettingChanged += (s, e) => DaylightFix.Apply(LightNeeded);
            // No change handler is attached; StatusLines reads the value each time it runs.
            DaylightBuildCamera = Config.Bind("5 - Building", "Daylight in the build camera", true,
                "While Build Camera's camera is out, your screen gets the same clear midday light as while you " +
                "fly. Only what you see changes, as with Daylight while flying (which must be on too). Nothing " +
                "happens without Build Camera. Off: daylight only while you fly. Can be turned on and off while " +
                "you play. Each player's own setting.");
            NightView = Config.Bind("5 - Building", "Night view with the hammer", true,
                "With the hammer (or another building tool) in your hand, a key press turns your screen to a " +
                "clear night, to see how your fires, torches and lamps light up what you build; the same key " +
                "again, or putting the tool away, brings back the light of the time it is. It fades over about " +
                "a second. Only what you see changes: the time of day, creatures and other players' light stay " +
                "as they are. The key is set in Night view key. Off: the key does nothing. Can be turned on and " +
                "off while you play. Each player's own setting.");
            // No change handler either; the key is read from the entry whenever it is used, and
            // StatusLines prints it.
            NightKey = Config.Bind("5 - Building", "Night view key",
                new KeyboardShortcut(KeyCode.Minus),
                "The key that turns night on and off on your screen while you hold the hammer (or another " +
                "building tool), when Night view with the hammer is on. The minus key (-) by default (the key " +
                "that types - on your keyboard, or the minus on the number pad); nothing else in the game uses " +
                "it. Each player's own setting.");
            // When night view is turned off, any night on screen is switched off first; the shared
            // lighting fix is then re-applied from LightNeeded, which is false if daylight is off
            // too.
            NightView.SettingChanged += (s, e) =>
            {
                if (!NightView.Value) NightViewKey.Switch(false, "turned off in the settings");
                DaylightFix.Apply(LightNeeded);
            };
            // Bound without a change handler here; its commands are added later in
            // AddConsoleCommand.
            DevCommands.Bind(Config);
            PalStoneGlow = PalStoneIconFix.Bind(Config);
            PalStoneGlow.SettingChanged += (s, e) => PalStoneIconFix.Apply(PalStoneGlow.Value);
            // The handler reads the entry through PalStoneNames.Setting, the same field Start and
            // StatusLines use.
            PalStoneNames.Bind(Config).SettingChanged += (s, e) => PalStoneNames.Apply(PalStoneNames.Setting.Value);
            SideSnap = SideSnapFix.Bind(Config);
            SideSnap.SettingChanged += (s, e) => SideSnapFix.Apply(SideSnap.Value);
            Seasonal = SeasonalFix.Bind(Config);
            Seasonal.SettingChanged += (s, e) => SeasonalFix.Apply(Seasonal.Value);
            ExtraElement = BlacksmithingFix.Bind(Config);
            ExtraElement.SettingChanged += (s, e) => BlacksmithingFix.Apply(ExtraElement.Value);
            CookTime = BetterUICookTimeFix.Bind(Config);
            CookTime.SettingChanged += (s, e) => BetterUICookTimeFix.Apply(CookTime.Value);
            TakeBack = TakeBackFood.Bind(Config);
            TakeBack.SettingChanged += (s, e) => TakeBackFood.Apply(TakeBack.Value);
            AllDamage = AllDamageUpgrade.Bind(Config);
            AllDamage.SettingChanged += (s, e) => AllDamageUpgrade.Apply(AllDamage.Value);
            AllDamageMode = AllDamageUpgrade.BindMode(Config);
            // A mode change doesn't turn the upgrade on or off; it calls Refresh with a
            // description of the change and the tweak's name.
            AllDamageMode.SettingChanged += (s, e) =>
                AllDamageUpgrade.Refresh("changed to " + AllDamageMode.Value, "Upgrade every damage type");
            // This handler passes AllDamageUpgrade.FollowLevel rather than the event's entry, so
            // the fix class reads its own setting.
            AllDamageUpgrade.BindLevel(Config).SettingChanged +=
                (s, e) => AllDamageUpgrade.ApplyLevel(AllDamageUpgrade.FollowLevel);
            FoundryBlacksmithing.Bind(Config).SettingChanged +=
                (s, e) => FoundryBlacksmithing.Apply(FoundryBlacksmithing.Setting.Value);
            Rested = KeepRested.Bind(Config);
            Rested.SettingChanged += (s, e) => KeepRested.Apply(Rested.Value);
            TroughAllFood.Bind(Config).SettingChanged +=
                (s, e) => TroughAllFood.Apply(TroughAllFood.Setting.Value);
            TroughTakeOut.Bind(Config).SettingChanged +=
                (s, e) => TroughTakeOut.Apply(TroughTakeOut.Setting.Value);
            TroughWhy.Bind(Config).SettingChanged += (s, e) => TroughWhy.Apply(TroughWhy.Setting.Value);
            FavoriteReorder.Bind(Config).SettingChanged +=
                (s, e) => FavoriteReorder.Apply(FavoriteReorder.Setting.Value);
            FavoriteNameClick.Bind(Config).SettingChanged +=
                (s, e) => FavoriteNameClick.Apply(FavoriteNameClick.Setting.Value);
            FavoritePins.Bind(Config).SettingChanged += (s, e) => FavoritePins.Apply(FavoritePins.Setting.Value);
            BiomeGroups.Bind(Config).SettingChanged += (s, e) => BiomeGroups.Apply(BiomeGroups.Setting.Value);
            FriendMarkers.Bind(Config).SettingChanged +=
                (s, e) => FriendMarkers.Apply(FriendMarkers.Setting.Value);
            LmtyReload.Bind(Config).SettingChanged += (s, e) => LmtyReload.Apply(LmtyReload.Setting.Value);
            HearthDig.Bind(Config).SettingChanged += (s, e) => HearthDig.Apply(HearthDig.Setting.Value);
            // Bound without a change handler; CreatureStars.Start runs one frame after Start, from
            // AfterEveryStart.
            CreatureStars.Bind(Config);
            JotunnRagdoll.Bind(Config).SettingChanged +=
                (s, e) => JotunnRagdoll.Apply(JotunnRagdoll.Setting.Value);
            FloatingDrops.Bind(Config).SettingChanged +=
                (s, e) => FloatingDrops.Apply(FloatingDrops.Setting.Value);
            TarPitCheck.Bind(Config).SettingChanged +=
                (s, e) => TarPitCheck.Apply(TarPitCheck.Setting.Value);
            // Only the plain loaded line; the count of tweaks on and off is logged later by
            // SayLoaded.
            FileLog.Info(Log, Name + " " + Version + " loaded.");
        }

        /// <summary>
        /// Every fix below gets one Apply call whether or not it is on, so a fix that is off still
        /// records why in its State; for example, FindDistanceFix.Apply(false) sets "off: turned
        /// off in the settings". The two BetterUI fixes and CreatureStars aren't applied here but
        /// one frame later.
        /// </summary>
        private void Start()
        {
            AdventureBackpacksFix.Apply(BackpacksFix.Value);
            FindDistanceFix.Apply(FindFix.Value);
            TrinketSlotsFix.Apply(TrinketSlots.Value);
            TrinketAzuSlots.Apply("start");
            // Same rule as the change handlers: the lighting fix goes in when either daylight or
            // night view wants it.
            DaylightFix.Apply(LightNeeded);
            SideSnapFix.Apply(SideSnap.Value);
            PalStoneIconFix.Apply(PalStoneGlow.Value);
            PalStoneNames.Apply(PalStoneNames.Setting.Value);
            SeasonalFix.Apply(Seasonal.Value);
            BlacksmithingFix.Apply(ExtraElement.Value);
            TakeBackFood.Apply(TakeBack.Value);
            AllDamageUpgrade.Apply(AllDamage.Value);
            FoundryBlacksmithing.Apply(FoundryBlacksmithing.Setting.Value);
            KeepRested.Apply(Rested.Value);
            TroughAllFood.Apply(TroughAllFood.Setting.Value);
            TroughTakeOut.Apply(TroughTakeOut.Setting.Value);
            TroughWhy.Apply(TroughWhy.Setting.Value);
            FavoriteReorder.Apply(FavoriteReorder.Setting.Value);
            FavoriteNameClick.Apply(FavoriteNameClick.Setting.Value);
            FavoritePins.Apply(FavoritePins.Setting.Value);
            BiomeGroups.Apply(BiomeGroups.Setting.Value);
            FriendMarkers.Apply(FriendMarkers.Setting.Value);
            LmtyReload.Apply(LmtyReload.Setting.Value);
            HearthDig.Apply(HearthDig.Setting.Value);
            JotunnRagdoll.Apply(JotunnRagdoll.Setting.Value);
            FloatingDrops.Apply(FloatingDrops.Setting.Value);
            TarPitCheck.Apply(TarPitCheck.Setting.Value);
            AddConsoleCommand();
            // Started last, after every fix above has had its first Apply, so the later count sees
            // their states.
            StartCoroutine(AfterEveryStart());
        }

        /// <summary>True when daylight while flying or night view is on; both need the lighting fix.</summary>
        internal static bool LightNeeded =>
            (Daylight != null && Daylight.Value) || (NightView != null && NightView.Value);

        /// <summary>
        /// Runs each frame and gives the fixes that watch keys or timers a tick, in this fixed
        /// order.
        /// </summary>
        private void Update()
        {
            NightViewKey.Tick();
            SeasonalFix.Tick();
            TroughTakeOut.Tick();
            PortalFavorites.Tick();
            HearthDig.Tick();
        }

        /// <summary>Waits one frame, so other mods have run their own Start, before applying the fixes
        /// that hook into them and reporting.</summary>
        private IEnumerator AfterEveryStart()
        {
            // Returning null resumes the coroutine on the next frame, after every Start of that
            // frame has run.
            yield return null;
            BetterUIHudFix.Apply(HudFix.Value);
            BetterUICookTimeFix.Apply(CookTime.Value);
            CreatureStars.Start();
            // The other-mods report is logged before the count, and the count is the last thing
            // logged at startup.
            OtherMods.Report();
            SayLoaded();
        }

        /// <summary>The one line for everyone playing: how many fixes are on and how many off. Counted from
        /// the status lines, so a new fix can't be left out.</summary>
        private static void SayLoaded()
        {
            // Counts come from the same lines the console command prints. Skip(1) drops the
            // version header, and everything after the first ": " is the state. Example: "Find
            // distance from you (Server Devcommands): off: turned off in the settings" gives "off:
            // turned off in the settings", which counts as off. Each DevCommands line counts once,
            // too.
            int on = 0, off = 0;
            // the portal favorites line counts as on when portal favorites or friend markers are on; the
            // others count as on when their state starts with "on" or "added"
            try
            {
                foreach (string line in StatusLines().Skip(1))
                {
                    int colon = line.IndexOf(": ", StringComparison.Ordinal);
                    // A line with no ": " is judged on its whole text.
                    string state = colon >= 0 ? line.Substring(colon + 2) : line;
                    // Its Status text isn't checked; the line counts as on when either portal
                    // favorites or friend markers is on.
                    if (line.StartsWith("Portal favorites", StringComparison.Ordinal)
                            ? PortalFavorites.AnyOn || FriendMarkers.Active
                            : state.StartsWith("on", StringComparison.Ordinal)
                              || state.StartsWith("added", StringComparison.Ordinal)) on++;
                    else off++;
                }
            }
            catch (Exception e)
            {
                // Both counts are reset so a partial count is never logged; with zero tweaks
                // counted, the message falls back to the form without numbers.
                on = off = 0;
                Log?.LogDebug("Tuneups: the tweaks couldn't be counted: " + e.Message);
            }
            // Cleared after counting whether or not counting failed, so it happens once at the end
            // of startup.
            FileLog.Starting = false;
            Log?.LogInfo(on + off > 0
                ? string.Format("{0} {1} loaded: {2} tweaks on, {3} off (details in LogOutput.log).",
                    Name, Version, on, off)
                : Name + " " + Version + " loaded (details in LogOutput.log).");
        }

        /// <summary>
        /// A failure to create the command is logged as a warning and doesn't stop
        /// DevCommands.AddCommands from running.
        /// </summary>
        private static void AddConsoleCommand()
        {
            try
            {
                new Terminal.ConsoleCommand(
                    "tuneups",
                    "Tuneups: shows whether each fix is on, and why not if it's off.",
                    args =>
                    {
                        // Prints each status line into the console the command was typed in; with
                        // no Context nothing is printed.
                        foreach (string line in StatusLines()) args.Context?.AddString(line);
                    });
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not add the tuneups console command: " + e.Message);
            }
            DevCommands.AddCommands();
        }

        /// <summary>Each fix and the state it's in, "on" or why it's off, in the order of the settings.</summary>
        internal static IEnumerable<string> StatusLines()
        {
            yield return Name + " " + Version;
            yield return "Faster backpack check (Adventure Backpacks): " +
                         (AdventureBackpacksFix.Active ? "on" : AdventureBackpacksFix.State);
            yield return "Find distance from you (Server Devcommands): " +
                         (FindDistanceFix.Active ? "on" : FindDistanceFix.State);
            // The trinket line always starts with the fix's own State; the adrenaline part is
            // added only while the fix is active. A null AddsUp reads as the game's way.
            yield return "Trinket slots: " + TrinketSlotsFix.State +
                         (TrinketSlotsFix.Active
                             ? "; adrenaline bar " + (TrinketSlotsFix.AddsUp != null && TrinketSlotsFix.AddsUp.Value
                                 ? "the worn trinkets' max adrenaline added up"
                                 : "as long as the worn trinket with the most max adrenaline, as in the game")
                             : "");
            yield return "Extra trinkets in their own slots (AzuExtendedPlayerInventory): " +
                         TrinketAzuSlots.State;
            // Reported on only when the fix is both active and hooked into BetterUI; otherwise its
            // State explains which part is missing.
            yield return "Faster enemy HUD (BetterUI): " +
                         (BetterUIHudFix.Active && BetterUIHudFix.Hooked ? "on" : BetterUIHudFix.State);
            // Unlike LightNeeded, a missing entry counts as wanted here, so an unbound setting
            // never reads as turned off.
            bool want = Daylight == null || Daylight.Value;
            bool night = NightView == null || NightView.Value;
            // "(daylight now)" shows while the daylight weight is above zero. The Build Camera
            // note needs all three: daylight wanted, the build camera setting on, and Build Camera
            // found.
            yield return "Daylight while flying: " + (want
                ? (DaylightFix.Active
                    ? (DaylightFix.Weight > 0 ? "on (daylight now)" : "on")
                    : DaylightFix.State)
                : "off: turned off in the settings") +
                (want && DaylightBuildCamera != null && DaylightBuildCamera.Value && DaylightFix.BuildCameraFound ? ", also in Build Camera" : "");
            // Night view has no state of its own: when the shared lighting fix isn't active, its
            // State is shown. The key is printed as the entry's text, or "?" if it isn't bound.
            yield return "Night view with the hammer: " + (night
                ? (DaylightFix.Active
                    ? "on, key " + (NightKey != null ? NightKey.Value.ToString() : "?") +
                      (NightViewKey.On ? " (night now)" : "")
                    : DaylightFix.State)
                : "off: turned off in the settings");
            // Each DevCommands line is yielded as it is, and SayLoaded counts each one.
            foreach (string line in DevCommands.StatusLines()) yield return line;
            yield return "No glow on empty pal stones (PortablePals): " +
                         (PalStoneIconFix.Active ? "on" : PalStoneIconFix.State);
            yield return "Creature name on full pal stones (PortablePals): " + PalStoneNames.Status();
            // Shows "on" only when the fix is active and its State is exactly "on"; any other
            // State text is shown as it is, even while active.
            yield return "Side snap points: " + (SideSnapFix.Active && SideSnapFix.State == "on"
                ? "on (" + SideSnapFix.LastAdded + " side points in the last search)"
                : SideSnapFix.State);
            yield return "Seasonal items all year: " + SeasonalFix.State;
            yield return "Troughs take all food (Valharvest): " + TroughAllFood.Status();
            // Counts() supplies whatever follows "on" for the trough line.
            yield return "Take food out of troughs (Valharvest): " +
                         (TroughTakeOut.Active ? "on" + TroughTakeOut.Counts() : TroughTakeOut.State);
            yield return "Say why a trough refuses food (Valharvest): " + TroughWhy.Status();
            // The count shows only after the cooking time has been shown at least once for
            // stations another game runs.
            yield return "Cooking time on every station (BetterUI): " +
                         (BetterUICookTimeFix.Active
                             ? "on" + (BetterUICookTimeFix.Shown > 0
                                 ? " (shown " + BetterUICookTimeFix.Shown +
                                   " times for stations another game runs)"
                                 : "")
                             : BetterUICookTimeFix.State);
            yield return "Take back raw food: " + (TakeBackFood.Active
                ? "on" + (TakeBackFood.Taken > 0
                    ? " (" + TakeBackFood.Taken + " taken back this session)"
                    : "")
                : TakeBackFood.State);
            yield return "Keep the extra element (BlacksmithingExpanded): " + (BlacksmithingFix.Active
                ? "on" + (BlacksmithingFix.Kept > 0
                    ? " (kept " + BlacksmithingFix.Kept + " times this session)"
                    : "")
                : BlacksmithingFix.State);
            // The mode is printed from the setting's enum value, for example "on, every damage
            // type gets" followed by its name, or "?" if unbound.
            yield return "Upgrade every damage type (BlacksmithingExpanded): " + (AllDamageUpgrade.Active
                ? "on, every damage type gets " + (AllDamageMode != null ? AllDamageMode.Value.ToString() : "?") +
                  (AllDamageUpgrade.Spread > 0
                      ? " (weapons written " + AllDamageUpgrade.Spread + " times this session)"
                      : "")
                : AllDamageUpgrade.State);
            yield return "Bonus follows your Blacksmithing level (BlacksmithingExpanded): " +
                         (AllDamageUpgrade.LevelActive
                             ? "on" + LevelCounts()
                             : AllDamageUpgrade.LevelState);
            yield return "Elemental infusion follows your level (BlacksmithingExpanded): " +
                         (AllDamageUpgrade.Infusion.Active
                             ? "on" + (AllDamageUpgrade.Infusion.Added > 0
                                 ? " (extra element added " + AllDamageUpgrade.Infusion.Added +
                                   " times this session)"
                                 : "")
                             : AllDamageUpgrade.Infusion.State);
            // Both suffixes can appear together: items given the bonus, then items taken out and
            // not yet picked up.
            yield return "Blacksmithing at the Frost Foundry (BlacksmithingExpanded): " +
                         (FoundryBlacksmithing.Active
                             ? "on" + (FoundryBlacksmithing.Given > 0
                                 ? " (" + FoundryBlacksmithing.Given + " items given the bonus this session)"
                                 : "") +
                               (FoundryBlacksmithing.Pending.Count > 0
                                   ? ", " + FoundryBlacksmithing.Pending.Count +
                                     " taken out and not picked up yet"
                                   : "")
                             : FoundryBlacksmithing.State);
            yield return "Bonus on upgrade for items without it (BlacksmithingExpanded): " +
                         (FoundryBlacksmithing.UpgradeBonus.Active
                             ? "on" + (FoundryBlacksmithing.UpgradeBonus.Given > 0
                                 ? " (" + FoundryBlacksmithing.UpgradeBonus.Given +
                                   " items given the bonus this session)"
                                 : "")
                             : FoundryBlacksmithing.UpgradeBonus.State);
            // The count of items made by others and left alone appears only inside the bracket
            // about items given the bonus.
            yield return "Bonus for your items made without it (BlacksmithingExpanded): " +
                         (FoundryBlacksmithing.CatchUp.Active
                             ? "on" + (FoundryBlacksmithing.CatchUp.Given > 0
                                 ? " (" + FoundryBlacksmithing.CatchUp.Given +
                                   " items given the bonus this session" +
                                   (FoundryBlacksmithing.CatchUp.LeftOthers > 0
                                       ? ", " + FoundryBlacksmithing.CatchUp.LeftOthers +
                                         " made by others left"
                                       : "") + ")"
                                 : "")
                             : FoundryBlacksmithing.CatchUp.State);
            yield return "Portal favorites (TargetPortal): " + PortalFavorites.Status();
            yield return "Keep rested between sessions: " +
                         (KeepRested.Active ? "on" + (KeepRested.Restored > 0 ? " (rested again after logging in)" : "") : KeepRested.State);
            yield return "Reload creatures loaded before the tame list (LetMeTameYou): " + LmtyReload.Status();
            yield return "Cave digging key (Hearth Below): " + HearthDig.Status();
            yield return "Up to 10 stars on health bars: " + CreatureStars.Status();
            yield return "Starred creatures can die (Jotunn): " + JotunnRagdoll.Status();
            yield return "Drops float in water: " + FloatingDrops.Status();
            yield return "Tar pit check (log only): " + TarPitCheck.Status();
        }

        /// <summary>The counts the level tweak keeps, for the status line; empty before anything happened.</summary>
        private static string LevelCounts()
        {
            var parts = new List<string>();
            if (AllDamageUpgrade.Raised > 0)
                parts.Add("items raised " + AllDamageUpgrade.Raised + " times this session");
            if (AllDamageUpgrade.Replayed > 0)
                parts.Add(AllDamageUpgrade.Replayed + " written again after your character loaded");
            if (AllDamageUpgrade.Caught > 0)
                parts.Add(AllDamageUpgrade.Caught + " brought up to date as they came into your inventory");
            if (AllDamageUpgrade.Waiting > 0)
                parts.Add(AllDamageUpgrade.Waiting + " waiting for your character to load");
            return parts.Count > 0 ? " (" + string.Join(", ", parts.ToArray()) + ")" : "";
        }
    }

    /// <summary>
    /// Server Devcommands' find (find boar) measures each hit from the middle of the world. In singleplayer
    /// and on a listen host the player's position is known, so this adds it to the search, and the closest
    /// come first. A position you type yourself is kept. The find command is found by the message it gives
    /// when the search term is missing; if it can't be found exactly once, this does nothing.
    /// </summary>
    internal static class FindDistanceFix
    {
        /// <summary>
        /// Passed to OtherMods.Find with the assembly and type names to locate the command type.
        /// </summary>
        internal const string Guid = "server_devcommands";
        private const string CommandType = "ServerDevcommands.FindCommand";
        /// <summary>
        /// Compared with ordinal string equality against every ldstr operand, so the handler is
        /// only found if it loads exactly this text.
        /// </summary>
        private const string Marker = "Missing the search term.";
        /// <summary>
        /// Used when the handler's own default can't be read as exactly one positive number.
        /// </summary>
        private const string FallbackCount = "10";

        /// <summary>
        /// Shown until the first Apply, which Start always makes.
        /// </summary>
        internal static string State = "off: not set up yet";
        internal static bool Active { get; private set; }
        /// <summary>
        /// Kept so that Unpatch removes the prefix from the same method it was added to.
        /// </summary>
        private static MethodInfo s_find;
        /// <summary>
        /// Replaced by ReadDefaultCount each time the handler is found; WithPosition adds it when a
        /// search gives no count.
        /// </summary>
        private static string s_defaultCount = FallbackCount;

        /// <summary>
        /// Four cases. On while inactive runs TurnOn, which may still fail and leave it off. On
        /// while active does nothing. Off while active removes the prefix. Off while inactive only
        /// updates State. Any exception leaves Active as it was and puts the message into State.
        /// </summary>
        internal static void Apply(bool on)
        {
            try
            {
                if (on && !Active) TurnOn();
                else if (!on && Active)
                {
                    // Passing the prefix method removes only this plugin's patch, leaving other
                    // patches on the find handler in place.
                    TuneupsPlugin.Harmony.Unpatch(s_find,
                        AccessTools.Method(typeof(FindDistanceFix), nameof(AddPosition)));
                    Active = false;
                    State = "off: turned off in the settings";
                    FileLog.Setup(TuneupsPlugin.Log, "Find distance fix off.");
                }
                else if (!on) State = "off: turned off in the settings";
            }
            catch (Exception e)
            {
                TuneupsPlugin.Log?.LogWarning("Find distance fix: " + e.Message +
                    "; find is left as Server Devcommands made it.");
                State = "off: an error (" + e.Message + ")";
            }
        }

        /// <summary>
        /// Searches for the handler again on each turn-on, so the method, its default count and the
        /// reason for failure are always current.
        /// </summary>
        private static void TurnOn()
        {
            string why;
            s_find = Find(out why);
            if (s_find == null)
            {
                State = "off: " + why;
                FileLog.Setup(TuneupsPlugin.Log, "Find distance fix not used: " + why + ".");
                return;
            }
            // A prefix with no return value, so find's own body always runs afterwards, with
            // whatever arguments the prefix leaves.
            TuneupsPlugin.Harmony.Patch(s_find, prefix: new HarmonyMethod(typeof(FindDistanceFix),
                nameof(AddPosition)));
            Active = true;
            State = "on";
            FileLog.Setup(TuneupsPlugin.Log,
                "Find distance fix on: find measures from where you stand (and shows " + s_defaultCount +
                " when you don't say how many).");
        }

        /// <summary>The find command's handler, or null with why: the one method of the command type or its
        /// nested types that takes the console arguments and loads the missing-term message.</summary>
        private static MethodInfo Find(out string why)
        {
            // The command type's nested types are searched as well, since the handler may be
            // declared in one of them.
            why = null;
            Type tool = OtherMods.Find(Guid, "ServerDevcommands", CommandType);
            if (tool == null) { why = "Server Devcommands (or its find command) isn't there"; return null; }
            var found = new List<MethodInfo>();
            foreach (Type t in new[] { tool }.Concat(tool.GetNestedTypes(BindingFlags.Public |
                                                                         BindingFlags.NonPublic)))
            {
                // DeclaredOnly keeps inherited methods out, so each method is checked only on the
                // type that declares it.
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic |
                                                      BindingFlags.Static | BindingFlags.Instance |
                                                      BindingFlags.DeclaredOnly))
                {
                    ParameterInfo[] ps = m.GetParameters();
                    // Only a void method taking a single ConsoleEventArgs can be a console
                    // handler; anything else is skipped before its IL is read.
                    if (m.ReturnType != typeof(void) || ps.Length != 1 ||
                        ps[0].ParameterType != typeof(Terminal.ConsoleEventArgs)) continue;
                    try
                    {
                        // A method whose IL can't be read is skipped, not treated as a failure of
                        // the whole search.
                        bool hit = IL.Read(m).Any(ci => ci.Op == OpCodes.Ldstr &&
                                                         ci.Operand as string == Marker);
                        if (hit) found.Add(m);
                    }
                    catch { }
                }
            }
            // Exactly one match is needed: with none or with several, the fix can't tell which
            // method to patch, and it stays off with a reason.
            if (found.Count != 1)
            {
                why = found.Count == 0
                    ? "its find command isn't the one this fix was made for"
                    : "it has more than one find command";
                return null;
            }
            s_defaultCount = ReadDefaultCount(found[0]);
            return found[0];
        }

        /// <summary>How many find shows when a search doesn't say: the one positive whole number the command
        /// loads as a string. If there isn't exactly one, 10 is used.</summary>
        private static string ReadDefaultCount(MethodInfo find)
        {
            // NumberStyles.None accepts digits only, so "10" counts and "-1", " 5" and "1.5"
            // don't; n > 0 also drops "0". Distinct merges the same text loaded twice, but "10"
            // and "010" are two entries, and then the fallback is used.
            try
            {
                var defaults = new List<string>();
                foreach (Instruction ci in IL.Read(find))
                {
                    if (ci.Op != OpCodes.Ldstr) continue;
                    var text = ci.Operand as string;
                    int n;
                    if (text != null &&
                        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out n) &&
                        n > 0) defaults.Add(text);
                }
                var distinct = defaults.Distinct().ToList();
                if (distinct.Count == 1) return distinct[0];
            }
            catch { }
            FileLog.Setup(TuneupsPlugin.Log, "Find distance fix: couldn't read how many results find shows " +
                "on its own; using " + FallbackCount + ".");
            return FallbackCount;
        }

        /// <summary>The search's arguments with the given position added, or null when there is no target or
        /// more than a count after it. A count it says itself is kept; left out, find's own default is added.</summary>
        internal static string[] WithPosition(string[] args, Vector3 p)
        {
            // The first entry is the command word and the second the target, so "find" alone gives
            // null. Four or more entries mean a position was typed, so it's left as it is (null).
            if (args == null || args.Length < 2 || args.Length > 3) return null;
            var list = new List<string>(args);
            // "find boar" gets the default count before the position; in "find boar 5" the 5 is
            // kept.
            if (list.Count < 3) list.Add(s_defaultCount);
            // Written with the invariant culture so the decimal point is always "." and never a
            // comma that would split the x,z,y text. Example: a player at (100.5, 30, -20)
            // searching "find boar" gives "find", "boar", "10", "100.5,-20,30".
            list.Add(p.x.ToString(CultureInfo.InvariantCulture) + "," +
                p.z.ToString(CultureInfo.InvariantCulture) + "," +
                p.y.ToString(CultureInfo.InvariantCulture));
            return list.ToArray();
        }

        /// <summary>The prefix: adds the local player's position to the find command's arguments.</summary>
        internal static void AddPosition(Terminal.ConsoleEventArgs __0)
        {
            // The parameter named __0 makes Harmony pass the handler's first argument whatever its
            // name. Without a local player the arguments are left alone, and any error is logged
            // only at debug level, so find still runs unchanged.
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || __0 == null) return;
                string[] args = WithPosition(__0.Args, player.transform.position);
                if (args != null) __0.Args = args;
            }
            catch (Exception e)
            {
                TuneupsPlugin.Log?.LogDebug("Find distance fix: " + e.Message);
            }
        }
    }
}
