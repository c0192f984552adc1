using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tuneups
{
    // A creature with more than 2 stars shows them all on its health bar, up
    // to 10 (the game draws 2 at most, so a 5-star boar looked like a plain
    // one): one star per star, copies of the game's own gold star (on a
    // creature with an element from PackBeasts, the star in that element's
    // colour while "Element colour on stars" is on, as it is by default),
    // starting where the game puts its first star and going the way its
    // second star goes, 5 to a row (6 to 10 stars: a second row below),
    // kept within the health bar's width. Creatures with 1 or 2 stars keep
    // the game's own stars.
    //
    // The settings: "Up to 10 stars" (on by default), "Level number in
    // front" (on by default) and "Element colour on stars" (ElementKey, on
    // by default). Their descriptions carry the documentation.
    //
    // Every game call under this is wrapped: if anything throws, after a
    // few errors this stops on its own and the health bars are as the game
    // draws them, with a warning.
    //
    // With BetterUI showing only the level number (its enemy level style
    // PrefixLevelNumber) no stars are drawn; wherever BetterUI's enemy HUD
    // shows the level number, the number in front is BetterUI's and none
    // is added here.
    internal static class CreatureStars
    {
        internal const string Section = "16 - Creature stars";
        internal const string Key = "Up to 10 stars";
        internal const string NumberKey = "Level number in front";
        // The star in PackBeasts' element colour while this is on, as it is
        // by default (set it off and every star keeps the game's own).
        internal const string ElementKey = "Element colour on stars";
        internal const int MostStars = 10;
        internal const int MostInRow = 5;

        internal const string Description =
            "A creature with more than 2 stars shows them all on its health bar, up to 10 (the game "
            + "draws 2 at most, so a 5-star boar looked like a plain one): one star per star, copies of "
            + "the game's own gold star (on a creature with an element from PackBeasts, the star in "
            + "that element's colour while " + ElementKey + " is on, as it is by default), starting "
            + "where the game puts its first star and going the way its second star goes, 5 to a row "
            + "(6 to 10 stars: a second row below), kept within the health bar's width. Creatures with "
            + "1 or 2 stars keep the game's own stars. With BetterUI set to show only the level number "
            + "(its enemy level style PrefixLevelNumber), no stars are drawn, as BetterUI hides them. Also "
            + "on tamed creatures' and bosses' bars where the game draws stars. Off: the game's own stars "
            + "(none above 2). Can be turned on and off while you play. Each player's own setting.";

        internal const string NumberDescription =
            "Puts the creature's level in front of its name on the health bar (Lv.6 Boar for a 5-star "
            + "boar), when no other mod shows it: with BetterUI showing the level number (its enemy level "
            + "style PrefixLevelNumber or Both) BetterUI's number is used and Tuneups adds none, so there are "
            + "never two. Off: no number from Tuneups. Can be turned on and off while you play. Each "
            + "player's own setting.";

        internal const string ElementDescription =
            "On (the default): the stars of a creature that PackBeasts' elemental stones gave an element "
            + "take its element's colour: fire orange, frost light blue, lightning violet, poison green, "
            + "spirit white (on 1 to 10 stars; only the star itself, its dark edge stays dark). A creature "
            + "without an element keeps the game's own gold stars. The element is only read from the "
            + "creature (PackBeasts keeps it there); nothing happens without PackBeasts' elements. Off: every "
            + "star is the game's own gold, also on a creature with an element. This replaces the earlier "
            + "setting Stars in element colours; a line of that one left in the settings file does nothing. Can "
            + "be turned on and off while you play. Each player's own setting.";

        /// <summary>
        /// The key PackBeasts keeps the element under on the creature's ZDO; 0 is none, 1 to 5 as
        /// in ElementColor.
        /// </summary>
        internal static readonly int ElementHash = "sylero_pb_element".GetStableHashCode();
        internal static ConfigEntry<bool> StarsSetting;
        internal static ConfigEntry<bool> NumberSetting;
        internal static ConfigEntry<bool> ElementSetting;
        internal static string State = "off: not set up yet";

        internal static bool Active { get; private set; }

        // What was patched, to remove exactly that on the way off.
        private static readonly List<KeyValuePair<MethodBase, MethodInfo>> s_patched = new List<KeyValuePair<MethodBase, MethodInfo>>();
        private static Harmony s_harmony;

        // EnemyHud.HudData, by reflection only.
        private static FieldInfo s_guiField;
        private static FieldInfo s_characterField;
        private static FieldInfo s_level2Field;
        private static FieldInfo s_level3Field;
        private static FieldInfo s_nameField;

        // One creature's HUD: the game's parts of it, the layout measured by
        // Plan, the game's own stars (level_2 and level_3) with their colours
        // to put back, the "sylero_tuneups_star" copies of the game's star with
        // theirs, and what was last shown.
        private sealed class Hud
        {
            public Character Character;
            public GameObject Gui;
            public RectTransform Level2;
            public RectTransform Level3;
            public TMP_Text Name;
            public ZNetView View;
            public bool IsPlayer;
            public bool IsBoss;
            public bool CanDraw;
            public Layout Layout;
            public Color[] PartColors;
            public bool[] PartBright;
            public Graphic[] GameStars;
            public Color[] GameColors;
            public bool[] GameBright;
            public readonly List<GameObject> Stars = new List<GameObject>();
            public readonly List<Graphic> StarGraphics = new List<Graphic>();
            public readonly List<Color> StarColors = new List<Color>();
            public readonly List<bool> StarBright = new List<bool>();
            public int Shown;
            public int Tint;
            public int GameTint;
            public string BaseName;
            public string Prefixed;
            public int NamedLevel;
        }
        private static readonly Dictionary<Character, Hud> s_huds = new Dictionary<Character, Hud>();
        private static readonly List<Character> s_dead = new List<Character>();
        private static readonly List<Vector2> s_spots = new List<Vector2>();

        // BetterUI's mode, read about once a second.
        private static int s_better = -1;
        private static float s_betterRead;
        private static bool s_started;
        private static FieldInfo s_styleField;   // BetterUI's enemy level style (config entry)
        private static FieldInfo s_customField;   // BetterUI's custom enemy HUD (config entry)
        private static bool s_betterPatched;     // BetterUI's own enemy HUD is on the health bars

        // On while the stars or the number is wanted.
        private static bool Wanted =>
            (StarsSetting == null || StarsSetting.Value)
            || (NumberSetting == null || NumberSetting.Value);

        private static bool Tinting => ElementSetting == null || ElementSetting.Value;

        internal static int Drawn, Numbered, Tinted;
        private static readonly HashSet<string> s_toldKinds = new HashSet<string>();

        internal static void Bind(ConfigFile config)
        {
            StarsSetting = config.Bind(Section, Key, true, Description);
            NumberSetting = config.Bind(Section, NumberKey, true, NumberDescription);
            ElementSetting = config.Bind(Section, ElementKey, true, ElementDescription);
            StarsSetting.SettingChanged += (s, e) => Changed();
            NumberSetting.SettingChanged += (s, e) => Changed();
            ElementSetting.SettingChanged += (s, e) => Changed();
        }

        internal static void Start()
        {
            s_started = true;
            Apply(Wanted);
        }

        private static void Changed()
        {
            if (!s_started) return;
            Apply(Wanted);
            if (Active)
            {
                s_better = -1;
                // After a settings change every bar is reset to the game's look; the next update
                // redraws it with the new settings.
                foreach (var h in s_huds.Values) Reset(h);
                TuneupsPlugin.Log?.LogInfo("Creature stars: " + Describe() + ".");
            }
        }

        internal static string Status()
        {
            if (!Active || s_stopped) return State;
            return "on (" + Describe() + (Drawn > 0 ? "; " + Drawn + " health bars got more stars this session" : "") + ")";
        }

        internal static void Apply(bool on)
        {
            try
            {
                if (on && !Active) TurnOn();
                else if (!on && Active) TurnOff("turned off in the settings");
                else if (!on) State = "off: turned off in the settings";
            }
            catch (Exception e)
            {
                TuneupsPlugin.Log?.LogWarning("Creature stars: " + e.Message + "; health bars as the game draws them.");
                // If turning on throws halfway, this removes whatever patches were already
                // applied.
                try { TurnOff("an error (" + e.Message + ")"); } catch { }
            }
        }

        private static void TurnOn()
        {
            TryPatch(TuneupsPlugin.Harmony);
            FindBetterUi();
            s_stopped = false;
            s_errors = 0;
            s_better = -1;
            Active = true;
            State = "on";
            FileLog.Setup(TuneupsPlugin.Log, "Creature stars on: " + Describe() + ".");
        }

        private static void TurnOff(string why)
        {
            Unpatch();
            Active = false;
            State = "off: " + why;
            foreach (var h in s_huds.Values) Reset(h);
            // The copies go with the table, so turning on again doesn't copy the stars anew beside them.
            foreach (var h in s_huds.Values)
                foreach (var star in h.Stars) if (star != null) UnityEngine.Object.Destroy(star);
            s_huds.Clear();
            FileLog.Setup(TuneupsPlugin.Log, "Creature stars off (" + why + "); health bars as the game draws them.");
        }

        // --- the patches --------------------------------------------------------

        // Once: EnemyHud's private HudData fields and the two methods patched.
        internal static void TryPatch(Harmony h)
        {
            // Patching happens once per patch set. After TurnOff, Unpatch clears s_patched, so
            // turning on again patches afresh.
            if (s_patched.Count > 0) return;
            s_harmony = h;

            Type dataType = AccessTools.Inner(typeof(EnemyHud), "HudData");
            if (dataType == null)
                throw new Exception("the game's health bars aren't the ones this was made for (no EnemyHud.HudData)");
            s_guiField = Field(dataType, "m_gui", typeof(GameObject));
            s_characterField = Field(dataType, "m_character", typeof(Character));
            s_level2Field = Field(dataType, "m_level2", typeof(RectTransform));
            s_level3Field = Field(dataType, "m_level3", typeof(RectTransform));
            s_nameField = Field(dataType, "m_name", typeof(TMP_Text));
            var hudsField = AccessTools.Field(typeof(EnemyHud), "m_huds");
            if (s_guiField == null || s_characterField == null || s_level2Field == null
                || hudsField == null || !typeof(IDictionary).IsAssignableFrom(hudsField.FieldType))
                throw new Exception("the game's health bars aren't the ones this was made for");

            // EnemyHud.ShowHud(Character, bool) and
            // EnemyHud.UpdateHuds(Player, Sadle, float), as declared by EnemyHud.
            var showHud = AccessTools.DeclaredMethod(typeof(EnemyHud), "ShowHud",
                new[] { typeof(Character), typeof(bool) });
            var updateHuds = AccessTools.DeclaredMethod(typeof(EnemyHud), "UpdateHuds",
                new[] { typeof(Player), typeof(Sadle), typeof(float) });
            if (showHud == null || updateHuds == null)
                throw new Exception("the game's health bars aren't the ones this was made for");

            Patch(h, showHud, nameof(AfterShowHud));
            Patch(h, updateHuds, nameof(AfterUpdateHuds));
        }

        private static FieldInfo Field(Type t, string name, Type type)
        {
            var f = AccessTools.Field(t, name);
            return f != null && !f.IsStatic && type.IsAssignableFrom(f.FieldType) ? f : null;
        }

        private static void Patch(Harmony h, MethodBase original, string name)
        {
            var post = AccessTools.Method(typeof(CreatureStars), name);
            // Priority.Last runs these postfixes after other mods', BetterUI's included, so the
            // stars and number are written over their changes.
            h.Patch(original, postfix: new HarmonyMethod(post) { priority = Priority.Last });
            s_patched.Add(new KeyValuePair<MethodBase, MethodInfo>(original, post));
        }

        private static void Unpatch()
        {
            // Patches are removed in reverse order of adding, each on its own, so one failure
            // doesn't leave the others in place.
            for (int i = s_patched.Count - 1; i >= 0; i--)
            {
                try { s_harmony?.Unpatch(s_patched[i].Key, s_patched[i].Value); }
                catch (Exception e) { TuneupsPlugin.Log?.LogWarning("Creature stars: removing a patch failed: " + e.Message); }
            }
            s_patched.Clear();
        }

        // --- BetterUI -----------------------------------------------------------

        // Its enemy level style, its custom enemy HUD switch, and whether its
        // enemy HUD is patched onto EnemyHud.UpdateHuds.
        private static void FindBetterUi()
        {
            s_customField = null;
            s_styleField = null;
            s_betterPatched = false;
            Type t = OtherMods.Find("MK_BetterUI", "BetterUI", "BetterUI.Main");
            if (t == null) return;
            s_styleField = AccessTools.Field(t, "enemyLevelStyle");
            s_customField = AccessTools.Field(t, "customEnemyHud");
            if (s_styleField != null && (!s_styleField.IsStatic
                || !typeof(ConfigEntryBase).IsAssignableFrom(s_styleField.FieldType)))
                s_styleField = null;
            if (s_customField != null && (!s_customField.IsStatic || s_customField.FieldType != typeof(ConfigEntry<bool>)))
                s_customField = null;
            MethodBase target = BetterUIHudFix.UpdateHuds;
            Patches info = target != null ? Harmony.GetPatchInfo(target) : null;
            // BetterUI counts as drawing the bars only when its BetterEnemyHud postfix is actually
            // on UpdateHuds.
            s_betterPatched = info != null
                && info.Postfixes.Any(p => p.PatchMethod?.DeclaringType?.FullName == "BetterUI.GameClasses.BetterEnemyHud");
        }

        // BetterUI's mode: 0 where its enemy HUD isn't on the health bars or
        // is switched off, or its style shows no level number; 1 where it
        // shows only the level number; 2 where it shows the number and stars.
        internal static int BetterUiMode(bool patched, bool custom, int style)
        {
            // Styles other than 1 and 2 count as no level number. Example: patched, custom on and
            // style 2 give 2, both number and stars from BetterUI.
            if (!patched || !custom) return 0;
            switch (style)
            {
                case 2: return 2;
                case 1: return 1;
                default: return 0;
            }
        }

        private static int Better()    // the style, read about once a second
        {
            // s_better below 0 forces a fresh read; Changed and TurnOn set it to -1 so a settings
            // change shows at once.
            if (s_better >= 0 && Time.unscaledTime < s_betterRead) return s_better;
            s_betterRead = Time.unscaledTime + 1f;
            int was = s_better, mode = 0;
            try
            {
                if (s_styleField != null)
                {
                    // A missing custom-HUD switch counts as on. Any failure to read counts as mode
                    // 0, where this draws the stars and the number itself.
                    bool custom = s_customField == null || ((ConfigEntry<bool>)s_customField.GetValue(null)).Value;
                    int style = Convert.ToInt32(((ConfigEntryBase)s_styleField.GetValue(null)).BoxedValue, CultureInfo.InvariantCulture);
                    mode = BetterUiMode(s_betterPatched, custom, style);
                }
            }
            catch { mode = 0; }
            s_better = mode;
            if (was >= 0 && was != mode) TuneupsPlugin.Log?.LogInfo("Creature stars: BetterUI's enemy level style changed: " + Describe() + ".");
            return mode;
        }

        // The status line: the stars, the number, and BetterUI's part.
        private static string Describe()
        {
            bool stars = StarsSetting == null || StarsSetting.Value;
            bool number = NumberSetting == null || NumberSetting.Value;
            int better = Better();
            string betterUi;
            if (s_styleField == null) betterUi = "BetterUI isn't installed";
            else if (!s_betterPatched) betterUi = "BetterUI's enemy HUD isn't on the health bars";
            else if (better == 1) betterUi = "BetterUI shows only the level number (its enemy level style PrefixLevelNumber)";
            else if (better == 0) betterUi = "BetterUI shows no level number";
            else betterUi = "BetterUI shows the level number and the stars (its enemy level style Both)";
            string starsText = !stars ? "no extra stars (turned off)"
                : better == 1 ? "no stars drawn (BetterUI hides them)"
                : "up to " + MostStars + " stars" + (Tinting
                    ? ", the bright part in the element's colour with PackBeasts' elements, the game's gold without one (Element colour on stars is on, the default)"
                    : ", in the game's own colours, also with PackBeasts' elements (Element colour on stars is off)");
            string numberText = better != 0 ? "the level number is BetterUI's"
                : number ? "Tuneups puts the level number in front (Lv.N)" : "no level number (turned off)";
            return starsText + "; " + numberText + "; " + betterUi;
        }

        // --- what a creature shows ----------------------------------------------

        // Once per health bar the game shows: the creature's HUD found in the
        // game's table and measured.
        internal static void AfterShowHud(Character c, object ___m_huds)
        {
            if (!Active || s_stopped || c == null) return;
            try
            {
                // The HUD is kept while its GUI lives. A new entry is built only for a new
                // creature, or when the game rebuilt the GUI after the old one was destroyed.
                if (s_huds.TryGetValue(c, out var h) && h.Gui != null) return;
                var dict = ___m_huds as IDictionary;
                if (dict == null) return;
                object data = dict[c];
                if (data == null) return;
                var gui = s_guiField.GetValue(data) as GameObject;
                if (gui == null) return;
                h = new Hud
                {
                    Character = c,
                    Gui = gui,
                    Level2 = s_level2Field.GetValue(data) as RectTransform,
                    Level3 = s_level3Field?.GetValue(data) as RectTransform,
                    Name = s_nameField?.GetValue(data) as TMP_Text,
                    View = c.GetComponent<ZNetView>(),
                    IsPlayer = c.IsPlayer(),
                    IsBoss = c.IsBoss()
                };
                Measure(h);
                // Past 256 entries, the ones whose creature or GUI is gone are dropped before
                // adding, so the table doesn't grow with every creature seen.
                if (s_huds.Count > 256) Prune();
                s_huds[c] = h;
            }
            catch (Exception e) { Failed(e); }
        }

        // The game's star (level_2) measured part by part, with its colours
        // and which parts are bright; the layout by Plan; the game's own stars
        // (level_2 and level_3) with their colours, so the element colours can
        // be written on them and taken off; the first few health bar kinds
        // logged.
        private static void Measure(Hud h)
        {
            h.CanDraw = false;
            // Players never get stars. Without level_2 there is nothing to copy, and CanDraw stays
            // false, so AfterUpdateHuds only prefixes the number.
            if (h.Level2 == null || h.IsPlayer) return;
            // All boxes are measured in level_2's parent space, the same space in which ShowStars
            // sets the copies' localPosition.
            Transform space = h.Level2.parent != null ? h.Level2.parent : h.Gui.transform;
            Graphic[] one = h.Level2.GetComponentsInChildren<Graphic>(true);
            if (one == null || one.Length == 0)
            {
                if (s_hudLogs++ < 3) TuneupsPlugin.Log?.LogInfo("Creature stars: a health bar whose star (level_2) has no picture; no extra stars there.");
                return;
            }
            Graphic[] two = h.Level3 != null ? h.Level3.GetComponentsInChildren<Graphic>(true) : null;
            if (two == null) two = new Graphic[0];
            Rect[] oneBoxes = Boxes(space, one), twoBoxes = Boxes(space, two);
            bool[] oneShown = Visible(one, h.Level2), twoShown = Visible(two, h.Level3);
            Rect bar = default;
            bool hasBar = false;
            var health = h.Gui.transform.Find("Health") as RectTransform;
            if (health != null) { bar = Box(space, health); hasBar = true; }
            Layout l = Plan(oneBoxes, oneShown, twoBoxes, twoShown, bar, hasBar);
            if (l == null) return;
            h.Layout = l;
            h.PartColors = Colors(one);
            h.PartBright = Bright(h.PartColors);
            var gold = Colors(two);
            // The game's stars are level_2's parts followed by level_3's, with colours and
            // brightness kept in that same order so Paint lines them up.
            h.GameStars = one.Concat(two).ToArray();
            h.GameColors = h.PartColors.Concat(gold).ToArray();
            h.GameBright = h.PartBright.Concat(Bright(gold)).ToArray();
            h.CanDraw = true;
            string kind = h.Gui.name ?? "";
            // Only the first four distinct bar kinds are logged, each once.
            if (s_toldKinds.Count < 4 && s_toldKinds.Add(kind))
            {
                try { Tell(h, kind, space, one, oneBoxes, oneShown, two, bar, hasBar); }
                catch (Exception e) { TuneupsPlugin.Log?.LogInfo("Creature stars: the star's parts and layout couldn't be logged (" + e.Message + ")."); }
            }
        }

        private static Rect[] Boxes(Transform space, Graphic[] parts)
        {
            var r = new Rect[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (parts[i] != null) r[i] = Box(space, parts[i].rectTransform);
            return r;
        }

        private static Color[] Colors(Graphic[] parts)
        {
            var c = new Color[parts.Length];
            for (int i = 0; i < parts.Length; i++) c[i] = parts[i] != null ? parts[i].color : Color.clear;
            return c;
        }

        // Whether each part is drawn: enabled with some colour, and no
        // inactive object in the way up to the given root.
        private static bool[] Visible(Graphic[] parts, Transform root)
        {
            var o = new bool[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                Graphic g = parts[i];
                bool shown = g != null && g.enabled && g.color.a > 0.02f;
                for (Transform t = shown ? g.transform : null; t != null && t != root; t = t.parent)
                    if (!t.gameObject.activeSelf) { shown = false; break; }
                o[i] = shown;
            }
            return o;
        }

        // Where the creature's stars go, in the space of level_2's parent:
        // from the game's first star, stepping the way the game's second star
        // (level_3) lies from it, or else a little more than a star's width
        // towards the health bar's middle; each further row a little more than
        // a star's height below (above where the star sits above the bar's
        // middle).
        internal sealed class Layout
        {
            public Vector2 First, Step;
            public Vector2[] GameStarsAt = new Vector2[0];
            public float RowStep, StarW, StarH;
            public bool HasBar, FromGame;
            public float BarMin, BarMax;
        }

        internal static Layout Plan(IList<Rect> one, IList<bool> oneShown, IList<Rect> two, IList<bool> twoShown, Rect bar, bool hasBar)
        {
            if (one == null || one.Count == 0) return null;
            Rect first = Union(one, oneShown);
            var l = new Layout
            {
                First = first.center,
                StarW = Math.Max(1f, first.width),
                StarH = Math.Max(1f, first.height),
                HasBar = hasBar && bar.width > 1f,
                BarMin = bar.xMin,
                BarMax = bar.xMax
            };
            float tol = Math.Min(l.StarW, l.StarH);
            // Parts of level_3 whose centres lie within 30% of the star's smaller side (at least 2
            // units) are merged into one star. An outline and its fill therefore count as one
            // star, not two.
            var groups = Group(two, twoShown, Math.Max(2f, tol * 0.3f));
            // Only groups about one star in size (0.6 to 1.6 times) are kept, and only if at least
            // two remain; otherwise all groups are used, so a stray glow does not hide the
            // pattern.
            var stars = groups.Where(r => r.width >= l.StarW * 0.6f && r.width <= l.StarW * 1.6f
                && r.height >= l.StarH * 0.6f && r.height <= l.StarH * 1.6f).ToList();
            if (stars.Count >= 2) groups = stars;
            l.GameStarsAt = groups.Select(r => r.center).ToArray();
            if (groups.Count >= 2)
            {
                // The group nearest the first star, then the group nearest that one, give the
                // direction the game's stars run. A step under half a star means both are the same
                // spot and is ignored.
                int a = Nearest(groups, l.First, -1);
                int b = Nearest(groups, groups[a].center, a);
                Vector2 step = groups[b].center - groups[a].center;
                if (step.magnitude >= tol * 0.5f) { l.Step = step; l.FromGame = true; }
            }
            if (!l.FromGame)
            {
                // Without the game's second star, the stars step 1.1 star widths towards the bar's
                // middle; a star more than half a width right of the middle steps left.
                float dir = l.HasBar && l.First.x > bar.center.x + l.StarW * 0.5f ? -1f : 1f;
                l.Step = new Vector2(dir * l.StarW * 1.1f, 0f);
            }
            // Rows go away from the bar: a star above the bar's centre adds rows upward, otherwise
            // downward, each 1.1 star heights apart.
            l.RowStep = (l.HasBar && l.First.y > bar.center.y ? 1f : -1f) * l.StarH * 1.1f;
            return l;
        }

        private static Rect Union(IList<Rect> parts, IList<bool> shown)
        {
            bool any = false;
            Rect u = default;
            // The first pass joins only the drawn parts. If none is drawn, the second pass joins
            // all of them, so a hidden star still yields a box.
            for (int pass = 0; pass < 2 && !any; pass++)
                for (int i = 0; i < parts.Count; i++)
                    if ((pass > 0 || shown == null || i >= shown.Count || shown[i]))
                    {
                        u = any ? Rect.MinMaxRect(Math.Min(u.xMin, parts[i].xMin), Math.Min(u.yMin, parts[i].yMin), Math.Max(u.xMax, parts[i].xMax), Math.Max(u.yMax, parts[i].yMax)) : parts[i];
                        any = true;
                    }
            return u;
        }

        internal static List<Rect> Group(IList<Rect> parts, IList<bool> shown, float tol)
        {
            var groups = new List<Rect>();
            var centers = new List<Vector2>();
            if (parts == null) return groups;
            for (int i = 0; i < parts.Count; i++)
            {
                if (shown != null && i < shown.Count && !shown[i]) continue;
                Rect r = parts[i];
                int at = -1;
                // A part joins the first group whose first part's centre is within tol. The
                // group's stored centre stays the first part's, even as its box grows.
                for (int j = 0; j < centers.Count && at < 0; j++) if ((centers[j] - r.center).magnitude <= tol) at = j;
                if (at < 0) { groups.Add(r); centers.Add(r.center); }
                else groups[at] = Rect.MinMaxRect(Math.Min(groups[at].xMin, r.xMin), Math.Min(groups[at].yMin, r.yMin), Math.Max(groups[at].xMax, r.xMax), Math.Max(groups[at].yMax, r.yMax));
            }
            return groups;
        }

        private static int Nearest(List<Rect> stars, Vector2 to, int skip)
        {
            int best = -1;
            float bd = float.MaxValue;
            for (int i = 0; i < stars.Count; i++)
            {
                if (i == skip) continue;
                float d = (stars[i].center - to).magnitude;
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        // Numbers with a plain point, whatever the culture.
        private static string P(Vector2 v) { return "(" + N(v.x) + ", " + N(v.y) + ")"; }
        private static string N(float f) { return f.ToString("0.#", CultureInfo.InvariantCulture); }

        private static readonly Vector3[] s_corners = new Vector3[4];

        private static Rect Box(Transform space, RectTransform rt)
        {
            rt.GetWorldCorners(s_corners);
            Vector3 a = space.InverseTransformPoint(s_corners[0]);
            Vector3 b = space.InverseTransformPoint(s_corners[2]);
            return Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        }

        // Stars 1 to n, 5 to a row. Where a full row would pass the health
        // bar's end, the step shrinks to end there, but not below three
        // quarters of a star's width. `into` is shared: cleared first.
        internal static void Place(int n, Layout l, List<Vector2> into)
        {
            into.Clear();
            if (n <= 0 || l == null) return;
            int shown = Math.Min(n, MostInRow);
            Vector2 step = l.Step;
            if (shown > 1 && l.HasBar && Math.Abs(step.x) > 0.01f)
            {
                float half = l.StarW * 0.5f;
                float edge = step.x > 0 ? l.BarMax - half : l.BarMin + half;
                float last = l.First.x + (shown - 1) * step.x;
                if (step.x > 0 ? last > edge + 0.01f : last < edge - 0.01f)
                {
                    // The step shrinks so the fifth star ends at the bar's edge, but never goes
                    // below the smaller of the step itself and 0.75 of a star width. Example:
                    // First.x 0, edge 40, step 12, 5 stars: last 48 > 40, reach 10, floor min(12,
                    // 0.75·StarW); with StarW 14 that is 10.5, so the step becomes 10.5.
                    float reach = (edge - l.First.x) / (shown - 1);
                    float floor = Math.Min(Math.Abs(step.x), l.StarW * 0.75f);
                    // If the edge lies behind the first star (reach has the opposite sign), the
                    // floor width is used, keeping the step's own direction.
                    float width = Math.Sign(reach) == Math.Sign(step.x) ? Math.Max(Math.Abs(reach), floor) : floor;
                    // Scaling the whole vector keeps the row's slope when the game's step also has
                    // a y part.
                    step = step * (width / Math.Abs(step.x));
                }
            }
            for (int i = 0; i < n; i++)
            {
                int row = i / MostInRow, col = i % MostInRow;
                // Each row starts again under the first star; for example, star 7 is row 1, column
                // 1.
                into.Add(new Vector2(l.First.x + col * step.x, l.First.y + col * step.y + row * l.RowStep));
            }
        }

        // The bright parts of a star: those with at least 0.6 of the
        // brightest part's light. The rest (an outline, a shadow) keeps its
        // colour when an element's colour goes on.
        internal static bool[] Bright(IList<Color> colors)
        {
            // With empty or null input this returns an empty array. `brightest` holds the
            // greatest lightness. The small epsilon keeps the brightest part bright even when all
            // parts are black.
            var bright = new bool[colors?.Count ?? 0];
            float brightest = 0;
            for (int i = 0; i < bright.Length; i++) brightest = Math.Max(brightest, Light(colors[i]));
            for (int i = 0; i < bright.Length; i++) bright[i] = Light(colors[i]) >= brightest * 0.6f - 0.0001f;
            return bright;
        }

        // The light of a colour.
        private static float Light(Color c) { return 0.299f * c.r + 0.587f * c.g + 0.114f * c.b; }

        internal static Color PartColor(Color own, bool bright, int element)
        {
            // Only bright parts take the element's colour, and they keep their own alpha. Unknown
            // elements and 0 return the part's own colour.
            return ElementColor(element, out Color c) && bright
                ? new Color(c.r, c.g, c.b, own.a) : own;
        }

        internal static void Paint(IList<Graphic> parts, IList<Color> colors, IList<bool> bright, int element)
        {
            if (parts == null || colors == null) return;
            int n = Math.Min(parts.Count, colors.Count);
            for (int i = 0; i < n; i++)
            {
                Graphic g = parts[i];
                if (g == null) continue;
                Color c = PartColor(colors[i], bright != null && i < bright.Count && bright[i], element);
                if (g.color != c) g.color = c;
            }
        }

        internal static bool ElementColor(int element, out Color color)
        {
            switch (element)
            {
                case 1: color = new Color(1f, 0.45f, 0.15f, 1f); return true;   // fire
                case 2: color = new Color(0.55f, 0.85f, 1f, 1f); return true;    // frost
                case 3: color = new Color(0.75f, 0.55f, 1f, 1f); return true;    // lightning
                case 4: color = new Color(0.45f, 0.95f, 0.3f, 1f); return true;  // poison
                case 5: color = new Color(0.92f, 0.96f, 1f, 1f); return true;    // spirit
                default: color = Color.white; return false;
            }
        }

        internal static string ElementName(int element)
        {
            switch (element)
            {
                case 5: return "spirit";
                case 4: return "poison";
                case 3: return "lightning";
                case 2: return "frost";
                case 1: return "fire";
                default: return "none";
            }
        }

        // "Lv.6 Boar": the level before the name.
        internal static string NumberText(int level, string name)
        {
            return "Lv." + level.ToString(CultureInfo.InvariantCulture) + " " + name;
        }

        // After the game's update of the health bars: the extra stars, the
        // element colours and the number on each creature's bar; bars whose
        // creature or GUI is gone are dropped.
        internal static void AfterUpdateHuds()
        {
            if (!Active || s_stopped || s_huds.Count == 0) return;
            try
            {
                int better = Better();
                // With BetterUI's mode 1 (number only) no stars are drawn. Setting `withStars` false
                // hides the copies through ShowStars(h, 0, ...) rather than leaving them up.
                bool withStars = (StarsSetting == null || StarsSetting.Value) && better != 1;
                // The number goes in only when BetterUI shows none (mode 0). In modes 1 and 2 its
                // number is used, so the name never carries two.
                bool withNumber = (NumberSetting == null || NumberSetting.Value) && better == 0;
                bool tinting = Tinting;
                s_dead.Clear();
                foreach (var e in s_huds)
                {
                    Hud h = e.Value;
                    // A destroyed Unity object compares equal to null. Entries are collected here
                    // and removed after the loop, because removing them while enumerating s_huds
                    // would throw.
                    if (h.Gui == null || h.Character == null) { s_dead.Add(e.Key); continue; }
                    if (h.IsPlayer || !h.Gui.activeSelf) continue;
                    int level = h.Character.GetLevel();
                    // The element is read only where it can be painted, and 0 means the game's own
                    // colours. Reading it sits behind the level check, so a creature without a
                    // star never touches its ZDO.
                    int element = tinting && h.CanDraw && level >= 2 ? Element(h) : 0;
                    // Level 1 has no star and level 2 or 3 is drawn by the game (level_2,
                    // level_3), so copies start at level 4; one copy per star, level minus one,
                    // capped at 10. Example: a level 6 boar gets Math.Min(5, 10) = 5 copies.
                    int stars = withStars && h.CanDraw && level >= 4 ? Math.Min(level - 1, MostStars) : 0;
                    ShowStars(h, stars, element);
                    // At level 2 or 3 the game's own stars take the element's colour; at every
                    // other level this passes 0 and TintGame puts back their own colours, so a
                    // creature that goes above 3 stops tinting the game's stars.
                    TintGame(h, withStars && h.CanDraw && (level == 2 || level == 3) ? element : 0);
                    if (withNumber && !h.IsBoss && h.Name != null) Prefix(h, level);
                }
                foreach (var c in s_dead) s_huds.Remove(c);
            }
            catch (Exception e) { Failed(e); }
        }

        private static int Element(Hud h)
        {
            try { return h.View != null && h.View.IsValid() ? h.View.GetZDO().GetInt(ElementHash, 0) : 0; }
            catch { return 0; }
        }

        // For the log: the creature's element while its colour is not put on
        // ("" otherwise).
        private static string KeptOwn(Hud h)
        {
            int e = Tinting ? 0 : Element(h);
            return e == 0 ? "" : ", the game's colours although it has PackBeasts' " + ElementName(e) + " element (Element colour on stars is off)";
        }

        // The copies up to n, placed by Place and shown, the rest hidden; all
        // copies painted in the element's colour (or their own with element
        // 0); logged only where something changed, a limited number of times.
        private static void ShowStars(Hud h, int n, int element)
        {
            // Nothing to do when neither the count nor the element changed. This keeps the
            // per-frame cost to one comparison.
            if (n == h.Shown && element == h.Tint) return;
            if (n != h.Shown)
            {
                // Copies are only ever added while this is on (TurnOff destroys them); going down
                // in count hides the extras. Each copy's Graphic parts are added to the flat lists
                // in order, so StarGraphics, StarColors and StarBright stay the same length and
                // line up index for index.
                while (h.Stars.Count < n)
                {
                    GameObject star = UnityEngine.Object.Instantiate(h.Level2.gameObject, h.Level2.parent, false);
                    star.name = "sylero_tuneups_star";
                    h.Stars.Add(star);
                    Graphic[] parts = star.GetComponentsInChildren<Graphic>(true);
                    if (parts.Length != h.PartColors.Length && s_hudLogs++ < 3)
                        TuneupsPlugin.Log?.LogInfo("Creature stars: a copy of the game's star has " + parts.Length + " parts, the star " + h.PartColors.Length + "; the extra parts keep their colour.");
                    for (int i = 0; i < parts.Length; i++)
                    {
                        h.StarGraphics.Add(parts[i]);
                        // A copy normally has as many parts as the measured star. Any extra parts
                        // keep whatever colour they came with and are never counted as bright, so
                        // an element colour never reaches them.
                        bool mine = i < h.PartColors.Length;
                        h.StarColors.Add(mine ? h.PartColors[i] : (parts[i] != null ? parts[i].color : Color.clear));
                        h.StarBright.Add(mine && h.PartBright[i]);
                    }
                }
                Place(n, h.Layout, s_spots);
                Vector2 first = h.Layout != null ? h.Layout.First : Vector2.zero;
                for (int i = 0; i < h.Stars.Count; i++)
                {
                    GameObject star = h.Stars[i];
                    bool show = i < n;
                    if (show)
                    {
                        Vector2 at = s_spots[i];
                        // The copies sit in level_2's parent. Each one is offset from level_2's
                        // own local position by the planned spot minus the first spot, so the
                        // first copy lands exactly on the game's first star.
                        star.transform.localPosition = h.Level2.localPosition + new Vector3(at.x - first.x, at.y - first.y, 0);
                    }
                    if (star.activeSelf != show) star.SetActive(show);
                }
                if (n > 0)
                {
                    Drawn++;
                    if (s_drawLogs++ < MostStars)
                    {
                        int rows = (n + MostInRow - 1) / MostInRow;
                        TuneupsPlugin.Log?.LogInfo("Creature stars: " + SeeCreatures.StripTags(SeeCreatures.Shown(h.Character.m_name))
                            + " (level " + h.Character.GetLevel() + ") shows " + n + " stars"
                            + (rows > 1 ? ", " + MostInRow + " + " + (n - MostInRow) + " in two rows" : " in a row")
                            + ", from " + P(s_spots[0]) + " to " + P(s_spots[n - 1])
                            + (element != 0 ? ", " + ElementName(element) : KeptOwn(h)) + ".");
                    }
                }
            }
            // Painting runs even when only the element changed. It covers every copy, including
            // hidden ones, so a copy shown later already has the right colour.
            Paint(h.StarGraphics, h.StarColors, h.StarBright, element);
            if (element != 0 && element != h.Tint && n > 0 && s_tintLogs++ < MostStars)
            {
                Tinted++;
                TuneupsPlugin.Log?.LogInfo("Creature stars: " + SeeCreatures.StripTags(SeeCreatures.Shown(h.Character.m_name))
                    + "'s stars in " + ElementName(element) + " colour (" + "sylero_pb_element" + " " + element + ").");
            }
            h.Shown = n;
            h.Tint = element;
        }

        // The game's own stars (levels 2 and 3) in the element's colour, or
        // back to their own colours with element 0.
        private static void TintGame(Hud h, int element)
        {
            // Painting happens only when the tint changes. GameTint starts at 0, so a creature
            // that never had an element never has its stars touched.
            if (element == h.GameTint || h.GameStars == null) return;
            Paint(h.GameStars, h.GameColors, h.GameBright, element);
            if (ElementColor(element, out _) && s_tintLogs++ < MostStars)
            {
                Tinted++;
                TuneupsPlugin.Log?.LogInfo("Creature stars: " + SeeCreatures.StripTags(SeeCreatures.Shown(h.Character.m_name))
                    + "'s stars in " + ElementName(element) + " colour (" + "sylero_pb_element" + " " + element + ").");
            }
            h.GameTint = element;
        }

        // The log of one health bar kind: which parts the game's star is made
        // of and where, the layout decided from them, and whether the stars
        // would touch the name or BetterUI's HP text.
        private static void Tell(Hud h, string kind, Transform space, Graphic[] one, Rect[] oneBoxes,
            bool[] oneShown, Graphic[] two, Rect bar, bool hasBar)
        {
            Layout l = h.Layout;
            var sb = new StringBuilder("Creature stars: the game's star on a health bar (" + kind + ") is drawn in "
                + one.Length + (one.Length == 1 ? " part: " : " parts: "));
            for (int i = 0; i < one.Length; i++)
                sb.Append(i > 0 ? "; " : "").Append(PartText(one[i], oneBoxes[i], h.PartColors[i], oneShown[i], h.PartBright[i]));
            int bright = h.PartBright.Count(b => b);
            int pattern = l.GameStarsAt.Length;
            sb.Append(". Its two stars (level_3): ").Append(two.Length).Append(" parts")
                .Append(two.Length != 0 ? " in " + pattern + (pattern == 1 ? " star" : " stars") : "");
            for (int i = 0; i < pattern && i < 4; i++) sb.Append(i == 0 ? " at " : " and ").Append(P(l.GameStarsAt[i]));
            sb.Append(". Copies keep each part's own colour; with Element colour on stars on (now ")
                .Append(Tinting ? "on, the default" : "off, so every star keeps the game's colours")
                .Append("), an element's colour goes on ")
                .Append(bright == one.Length ? "the whole star" : bright == 1 ? "the bright part only" : "the " + bright + " bright parts only")
                .Append(".");
            TuneupsPlugin.Log?.LogInfo(sb.ToString());
            // Shared s_spots: this first fills one full row for the reach, then all ten for the
            // overlap checks.
            Place(MostInRow, l, s_spots);
            float right = s_spots[s_spots.Count - 1].x + (l.Step.x >= 0 ? 0.5f : -0.5f) * l.StarW;
            float across = s_spots.Count > 1 ? Math.Abs(s_spots[1].x - s_spots[0].x) : Math.Abs(l.Step.x);
            string way = Math.Abs(l.Step.x) >= Math.Abs(l.Step.y)
                ? (l.Step.x >= 0 ? "to the right" : "to the left") : (l.Step.y >= 0 ? "up" : "down");
            sb.Length = 0;
            sb.Append("Creature stars: layout (").Append(kind).Append("): extra stars start at the game's first star ")
                .Append(P(l.First)).Append(" and go ").Append(N(l.Step.magnitude)).Append(" apart ").Append(way)
                .Append(l.FromGame ? ", the way the game's second star goes" : ", towards the health bar's middle (the game's second star wasn't found)")
                .Append(", ").Append(MostInRow).Append(" to a row, the next row ").Append(N(Math.Abs(l.RowStep)))
                .Append(l.RowStep < 0 ? " below" : " above").Append("; a full row reaches x ").Append(N(right));
            if (Math.Abs(across - Math.Abs(l.Step.x)) > 0.05f)
                sb.Append(" (squeezed to ").Append(N(across)).Append(" apart to stay within the health bar)");
            sb.Append(hasBar ? "; the health bar runs from " + N(bar.xMin) + " to " + N(bar.xMax) + ", " + N(bar.width) + " x " + N(bar.height) + " at " + P(bar.center) : "; no health bar found");
            Place(MostStars, l, s_spots);    // all stars, for the overlap checks
            try { if (h.Name != null) sb.Append("; ").Append(Clear("the name", Box(space, h.Name.rectTransform), l)); }
            catch (Exception e) { sb.Append("; the name not measured (").Append(e.Message).Append(")"); }
            try
            {
                var text = h.Gui.transform.Find("BU_enemyHpText") as RectTransform;
                if (text != null) sb.Append("; ").Append(Clear("BetterUI's HP text", Box(space, text), l));
            }
            catch (Exception e) { sb.Append("; BetterUI's HP text not measured (").Append(e.Message).Append(")"); }
            TuneupsPlugin.Log?.LogInfo(sb.Append(".").ToString());
        }

        private static string PartText(Graphic g, Rect box, Color c, bool shown, bool bright)
        {
            if (g == null) return "(gone)";
            string sprite = g is Image si && si.sprite != null ? si.sprite.name : null;
            Color32 c32 = c;
            return "'" + g.name + "' (" + g.GetType().Name + (sprite != null ? ", sprite '" + sprite + "'" : "")
                + ") " + N(box.width) + " x " + N(box.height) + " at " + P(box.center)
                + ", colour " + c32.r.ToString("X2") + c32.g.ToString("X2") + c32.b.ToString("X2") + c32.a.ToString("X2")
                + (bright ? ", the bright star" : ", its shadow or outline (keeps its colour)") + (shown ? "" : ", not drawn");
        }

        private static string Clear(string what, Rect box, Layout l)
        {
            int hit = 0;
            foreach (var s in s_spots)
            {
                var star = new Rect(s.x - l.StarW * 0.5f, s.y - l.StarH * 0.5f, l.StarW, l.StarH);
                if (star.Overlaps(box)) hit++;
            }
            return what + " " + N(box.width) + " x " + N(box.height) + " at " + P(box.center)
                + (hit == 0 ? ", clear of the stars" : ", " + hit + " of " + s_spots.Count + " stars would touch its box");
        }

        // The level in front of the bar's name, worked out again whenever the
        // name or the level changed, and written back whenever the game has
        // written its own name over it.
        private static void Prefix(Hud h, int level)
        {
            string now = h.Name.text;
            // Reference equality is enough: while the game has not written the text again, it
            // still holds the very string put there last time, so nothing is assigned and
            // TextMeshPro does not rebuild the text every frame.
            if (ReferenceEquals(now, h.Prefixed)) return;
            if (now == null) return;
            // The base name is worked out again only when the level or the game's text changed.
            // Otherwise the stored prefixed string is written back over the game's plain name.
            // This assumes the game writes the plain name, so the prefix never stacks as "Lv.6
            // Lv.6 Boar".
            if (level != h.NamedLevel || now != h.BaseName)
            {
                h.BaseName = now;
                h.NamedLevel = level;
                h.Prefixed = NumberText(level, now);
                Numbered++;
            }
            h.Name.text = h.Prefixed;
        }

        private static void Reset(Hud h)
        {
            foreach (var star in h.Stars)
                if (star != null && star.activeSelf) star.SetActive(false);
            h.Shown = 0;
            h.Tint = 0;
            TintGame(h, 0);
            h.Prefixed = null;
            h.BaseName = null;
        }

        private static void Prune()
        {
            s_dead.Clear();
            foreach (var e in s_huds)
                if (e.Key == null || e.Value.Gui == null) s_dead.Add(e.Key);
            foreach (var c in s_dead) s_huds.Remove(c);
        }

        private static bool s_stopped;
        private static int s_errors, s_drawLogs, s_tintLogs, s_hudLogs;

        private static void Failed(Exception e)
        {
            // The first four errors are only logged. The fifth stops everything until restart and
            // puts the bars back, each reset on its own so one bad bar can't stop the rest.
            if (++s_errors < 5) { TuneupsPlugin.Log?.LogWarning("Creature stars: " + e.Message); return; }
            if (!s_stopped)
            {
                s_stopped = true;
                State = "off: it stopped itself after errors (" + e.Message + ")";
                TuneupsPlugin.Log?.LogWarning("Creature stars stopped after errors: " + e.Message
                    + ". Health bars as the game draws them until you restart.");
                foreach (var h in s_huds.Values) { try { Reset(h); } catch { } }
            }
        }
    }
}
