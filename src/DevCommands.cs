/*
 * Binds the settings of the "14 - Console commands" config section and passes their values to the
 * noclip, ghost-mode and marker commands, formats positions and distances, and owns the scene
 * object that drives their ticks. Bind has to run first; AddCommands then applies every setting
 * once and sets s_started, and only after that do changes to the on/off settings reach their Apply
 * calls. Colour changes reach ColorChanged whether or not AddCommands has run. Runner() creates
 * DevCommandsRunner on first use, which calls the commands' ticks every physics step and frame and
 * makes them forget their state when it is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Tuneups
{
    // "14 - Console commands": the mod's own console commands and their settings.
    internal static class DevCommands
    {
        /// <summary>
        /// BepInEx finds a saved value by section and key together, so renaming this or any key
        /// below leaves the old value behind in the file, and the default is used instead.
        /// </summary>
        internal const string Section = "14 - Console commands";

        internal const string NoClipKey = "noclip command";
        internal const string SeeKey = "seecreatures command";
        internal const string ColorKey = "Marker colour";
        internal const string RadiusKey = "Default search radius";
        internal const string HideKey = "noclip makes you undetectable";
        internal const string SeeItemsKey = "seeitems command";
        internal const string ItemColorKey = "Item marker colour";

        /// <summary>
        /// Colours are red, green, blue and opacity; both defaults are fully opaque, and they
        /// differ so creature and item markers can be told apart when both are shown.
        /// </summary>
        internal static readonly Color DefaultColor = new Color(1f, 0.25f, 0.88f, 1f);
        internal static readonly Color DefaultItemColor = new Color(0.25f, 0.9f, 1f, 1f);
        /// <summary>
        /// The default has to lie within MinRadius to MaxRadius, because the range given to Bind
        /// also governs the default.
        /// </summary>
        internal const float DefaultRadius = 100f;
        internal const float MinRadius = 5f;
        internal const float MaxRadius = 500f;

        internal const string NoClipDescription =
            "Adds the console command noclip (press F5 for the console). It is a cheat command like the game's own fly and " +
            "god: it only works with devcommands on, and on a server only an admin can turn devcommands on. noclip turns " +
            "flying without collisions on, noclip again turns it off (noclip on and noclip off say which; a number, noclip " +
            "40, also sets the flying speed, as fly 40 does). You fly exactly as with the game's fly, with the same keys: " +
            "jump (Space) up, Left Ctrl down, run (Shift) 2.5 times as fast. You pass through walls, rock, the ground, " +
            "buildings and Hearth Below's cave rock, nothing lifts you back out of the ground or rock while it's on, you take " +
            "no damage, creatures ignore you as with fly (and much more with noclip makes you undetectable on), and Daylight " +
            "while flying lights your screen as it does when you fly. Turned off inside something solid, you are put on the " +
            "nearest open spot straight above; turned off in the air, you drop to the ground without fall damage. Not while " +
            "sitting, riding or steering. Only your own character: nothing is sent to other players or saved. The game's own " +
            "fly works as before, on its own. Off: there is no noclip command (it is removed at once, and noclip ends if it " +
            "was on). Each player's own setting.";

        internal const string HideDescription =
            "While noclip is on, nothing in the world notices you, as if you weren't there: creatures don't see, hear or " +
            "target you, nor take you for a friend to heal or shield (one already after you forgets you at once), sleeping " +
            "creatures and bosses stay asleep, eggs don't hatch for you, birds and fish don't flee, creature spawners, spawn " +
            "areas (nests, bone piles) and the world's own spawns don't wake or spawn for you, and when you host, raids and " +
            "other random events don't start at you or keep going because of you. For this noclip turns on the game's own " +
            "ghost mode (as the console's ghost command does) and turns it off again when it ends, unless you had it on " +
            "before. Things you walk into (traps, fire, areas that act on whoever is inside them, dungeon doors) already miss " +
            "you, because noclip turns your collisions off. Only your own game: creatures and spawners another player's game " +
            "runs (the ones nearer to them) still notice you, except that with Zen.ModLib on both games the other player's " +
            "game knows about your ghost mode, so its creatures don't see or hear you either. Off: noclip as before " +
            "(creatures your game runs ignore you as with fly; spawners, eggs and raids notice you). Can be turned on and " +
            "off while you play, also while noclip is on. Each player's own setting.";

        internal const string SeeDescription =
            "Adds the console command seecreatures (also a cheat command: devcommands must be on). seecreatures boar puts a " +
            "glowing marker over every boar loaded around you within the search radius, seen through walls, rock and the " +
            "ground, with a label giving its name and distance. The name can be the one the game shows (in your game's " +
            "language), the creature's prefab name or a tamed animal's own name, or any part of one, in upper or lower case, " +
            "spaces optional: seecreatures seeker soldier, seecreatures SeekerBrute, seecreatures deathsquito. Several kinds " +
            "at once: seecreatures boar wolf. seecreatures all marks every creature (not players). A number at the end is " +
            "the radius in metres (seecreatures lox 200, seecreatures all 50; 5 to 500). A new seecreatures replaces what " +
            "was marked; seecreatures on its own or seecreatures off takes the markers away. The console also says how many " +
            "it found, how far and which way the nearest is, and how many are wild, tamed, led or tied (PackBeasts). The " +
            "markers follow the creatures until you take them away, and go when a creature dies or unloads and when you log " +
            "out. At most the 64 nearest are marked. Only your own screen shows them: nothing is sent to other players or " +
            "saved. Off: there is no seecreatures command (it is removed at once, and the markers go). Each player's own " +
            "setting.";

        internal const string SeeItemsDescription =
            "Adds the console command seeitems (a cheat command too: devcommands must be on). It works like seecreatures, for " +
            "items lying loose in the world (dropped, spawned or floating, not ones in chests, carts, on item stands or armour " +
            "stands): seeitems wood puts a glowing marker over every pile of wood loaded around you, seen through walls, rock " +
            "and the ground, with a label giving the item's name, how many are in the pile and how far it is. The name can be " +
            "the one the game shows (in your game's language) or the item's prefab name, or any part of one, in upper or " +
            "lower case, spaces optional: seeitems surtling core, seeitems BlackMetalScrap. Several at once: seeitems iron " +
            "silver. seeitems all marks every item. A number at the end is the radius in metres (seeitems coins 200; 5 to " +
            "500). seeitems on its own or seeitems off takes the markers away; a new seeitems replaces the old one. The " +
            "console says how many it found, how many there are in all and how far and which way the nearest is. At most the " +
            "64 nearest are marked. The markers go when the item is picked up or unloads and when you log out. Only your own " +
            "screen shows them: nothing is sent to other players or saved. Off: there is no seeitems command (it is removed " +
            "at once, and the markers go). Each player's own setting.";

        internal const string ColorDescription =
            "The colour of seecreatures' markers and labels (red, green, blue, opacity). Can be changed while markers are " +
            "shown. Each player's own setting.";

        internal const string ItemColorDescription =
            "The colour of seeitems' markers and labels (red, green, blue, opacity), different from seecreatures' so both can " +
            "be shown at once. Can be changed while markers are shown. Each player's own setting.";

        internal const string RadiusDescription =
            "How far around you seecreatures and seeitems look when you don't type a radius, in metres (5 to 500). Only " +
            "creatures and items loaded around you can be found (each game loads the area around its own player), so a " +
            "radius bigger than that area finds nothing more. Each player's own setting.";

        /// <summary>
        /// These stay null until Bind runs; AddCommands treats a null on/off setting as on.
        /// </summary>
        internal static ConfigEntry<bool> NoClipSetting;
        internal static ConfigEntry<bool> SeeSetting;
        internal static ConfigEntry<bool> HideSetting;
        internal static ConfigEntry<bool> SeeItemsSetting;
        internal static ConfigEntry<Color> MarkColor;
        internal static ConfigEntry<Color> ItemColor;
        internal static ConfigEntry<float> Radius;

        /// <summary>
        /// Set by AddCommands; until then the SettingChanged handlers for the on/off settings do
        /// nothing, so the commands are not added before the game is ready for them.
        /// </summary>
        private static bool s_started;
        /// <summary>
        /// Cached by Runner(); after Unity destroys the object, this compares equal to null, so a
        /// new runner is made.
        /// </summary>
        private static DevCommandsRunner s_runner;

        /// <summary>
        /// Must run before AddCommands and before any Runner tick. All four on/off settings default
        /// to true, so every command is added unless the player turns it off.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            NoClipSetting = config.Bind(Section, NoClipKey, true, NoClipDescription);
            SeeSetting = config.Bind(Section, SeeKey, true, SeeDescription);
            MarkColor = config.Bind(Section, ColorKey, DefaultColor, ColorDescription);
            // The AcceptableValueRange makes BepInEx hold the radius within 5 to 500, so a 900
            // typed in the config file reads back as 500.
            Radius = config.Bind(Section, RadiusKey, DefaultRadius, new ConfigDescription(RadiusDescription,
                new AcceptableValueRange<float>(MinRadius, MaxRadius)));
            HideSetting = config.Bind(Section, HideKey, true, HideDescription);
            SeeItemsSetting = config.Bind(Section, SeeItemsKey, true, SeeItemsDescription);
            ItemColor = config.Bind(Section, ItemColorKey, DefaultItemColor, ItemColorDescription);
            // The SeeObjects settings are bound into the same config file here, after this
            // section's own entries.
            SeeObjects.Bind(config);
            // Each handler passes the setting's new value to the matching Apply, so turning a
            // setting off while playing takes effect at once rather than at the next start.
            NoClipSetting.SettingChanged += (s, e) => { if (s_started) NoClip.Apply(NoClipSetting.Value); };
            SeeSetting.SettingChanged += (s, e) => { if (s_started) SeeCreatures.Apply(SeeSetting.Value); };
            // The colour handlers are not gated by s_started, so a colour change is forwarded even
            // before the commands are added.
            MarkColor.SettingChanged += (s, e) => SeeCreatures.ColorChanged();
            HideSetting.SettingChanged += (s, e) => { if (s_started) NoClipHide.Apply(HideSetting.Value); };
            SeeItemsSetting.SettingChanged += (s, e) => { if (s_started) SeeItems.Apply(SeeItemsSetting.Value); };
            ItemColor.SettingChanged += (s, e) => SeeItems.ColorChanged();
        }

        // Called once, after the settings are bound: add the commands the settings have on.
        internal static void AddCommands()
        {
            // Set first, so a setting change raised while the Apply calls below run is also
            // handled.
            s_started = true;
            // Ghost-mode hiding is applied before noclip itself, then the two marker commands; a
            // null setting counts as on, matching the bound defaults.
            NoClipHide.Apply(HideSetting == null || HideSetting.Value);
            NoClip.Apply(NoClipSetting == null || NoClipSetting.Value);
            SeeCreatures.Apply(SeeSetting == null || SeeSetting.Value);
            SeeItems.Apply(SeeItemsSetting == null || SeeItemsSetting.Value);
        }

        // What the mod has in place.
        internal static IEnumerable<string> StatusLines()
        {
            // One line per command, each with the text of its own Status().
            yield return "noclip console command: " + NoClip.Status();
            yield return "noclip makes you undetectable: " + NoClipHide.Status();
            yield return "seecreatures console command: " + SeeCreatures.Status();
            yield return "seeitems console command: " + SeeItems.Status();
        }

        /// <summary>
        /// Uses the invariant culture, so the decimal point stays a dot in every game language; for
        /// example (12.34, 5, -0.06) becomes "(12.3, 5.0, -0.1)".
        /// </summary>
        internal static string Where(Vector3 p)
        {
            return "(" + p.x.ToString("0.0", CultureInfo.InvariantCulture) + ", " + p.y.ToString("0.0",
                CultureInfo.InvariantCulture) + ", " + p.z.ToString("0.0", CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// Below 10 m one decimal is kept and from 10 m on none: 7.46 gives "7.5 m", while 123.6
        /// gives "124 m".
        /// </summary>
        internal static string Metres(float m)
        {
            return m.ToString(m < 10f ? "0.0" : "0", CultureInfo.InvariantCulture) + " m";
        }

        // The one object, in the game's scene, that the mod's commands run their timer-driven work on: noclip's fixed
        // ticks and the markers' upkeep.
        internal static DevCommandsRunner Runner()
        {
            // Unity's null comparison is also true for a runner destroyed along with its scene, so
            // a new one is created for the next world.
            if (s_runner == null)
            {
                // The GameObject is not marked to survive scene loads, so it goes when the scene
                // unloads, and OnDestroy then clears the commands' state.
                GameObject go = new GameObject("sylero_tuneups_devcommands");
                s_runner = go.AddComponent<DevCommandsRunner>();
            }
            return s_runner;
        }
    }

    /// <summary>
    /// Hosts the Unity callbacks for the commands. Each call is wrapped in its own try, so one
    /// command's exception is handed to its TickFailed and doesn't stop the others in the same
    /// frame.
    /// </summary>
    internal class DevCommandsRunner : MonoBehaviour
    {
        /// <summary>
        /// noclip's movement is stepped here at the physics rate, in step with the game's physics,
        /// rather than once per rendered frame.
        /// </summary>
        private void FixedUpdate()
        {
            try { NoClip.FixedTick(); } catch (Exception e) { NoClip.TickFailed(e); }
        }

        /// <summary>
        /// Marker upkeep runs once per frame, creatures first and then items.
        /// </summary>
        private void Update()
        {
            try { SeeCreatures.Tick(); } catch (Exception e) { SeeCreatures.TickFailed(e); }
            try { SeeItems.Tick(); } catch (Exception e) { SeeItems.TickFailed(e); }
        }

        /// <summary>
        /// LateUpdate runs after every Update in the frame, so markers are moved to where creatures
        /// and items ended up after they moved that frame.
        /// </summary>
        private void LateUpdate()
        {
            try { SeeCreatures.Follow(); } catch (Exception e) { SeeCreatures.TickFailed(e); }
            try { SeeItems.Follow(); } catch (Exception e) { SeeItems.TickFailed(e); }
        }

        /// <summary>
        /// Destroyed when its scene unloads, so all three commands drop their state and are given
        /// "the world closed" as the reason.
        /// </summary>
        private void OnDestroy()
        {
            NoClip.Forget("the world closed");
            SeeCreatures.Forget("the world closed");
            SeeItems.Forget("the world closed");
        }
    }
}
