using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace Tuneups
{
    // seecreatures marks the creatures loaded around the player, through walls, by the name the game
    // shows, the prefab's name or a tamed animal's own name (seecreatures boar, seecreatures all 50,
    // seecreatures off).
    //
    // It also holds what seeitems and its objects share with it: the name helpers (Shown, StripTags,
    // Norm, NameMatches, IsAll, Compass, Parse) and the markers (Marker, MakeMaterial, Make, AddLabel,
    // Destroy).
    internal static class SeeCreatures
    {
        internal const string Name = "seecreatures";
        internal const string Usage = "seecreatures <name> [more names] [radius]   or   seecreatures all [radius]   or   seecreatures off";
        internal const string Help = "<name> [more names] [radius] | all [radius] | off - Tuneups: mark creatures around you through walls (seecreatures boar, seecreatures boar wolf 200, seecreatures all 50); seecreatures off takes the marks away.";
        internal const int MostMarkers = 64;
        internal const float RefreshSeconds = 0.5f;

        /// <summary>
        /// How far over a creature's feet its orb sits. One height for all, as the markers are seen
        /// through the creature anyway.
        /// </summary>
        private const float Lift = 2f;

        /// <summary>
        /// PackBeasts' leash state in the creature's ZDO, the key LmtyReload reads: 1 is led on a
        /// leash, any other value but 0 tied up.
        /// </summary>
        private static readonly int KeyLeash = "anwo_pb_leash".GetStableHashCode();

        private static readonly string[] s_points = { "north", "northeast", "east", "southeast", "south", "southwest", "west", "northwest" };

        internal static string State = "not added yet";
        private static readonly List<string> s_names = new List<string>();
        private static string s_asked = "";
        private static bool s_all;
        private static float s_radius;
        private static float s_nextRefresh;
        private static int s_logs;
        private static int s_errors;
        private static int s_stamp;

        private static readonly Dictionary<Character, Marker> s_marked = new Dictionary<Character, Marker>();
        private static readonly Stack<Marker> s_pool = new Stack<Marker>();
        /// <summary>
        /// Matched creatures in range with their squared distance, nearest first after Refresh.
        /// </summary>
        private static readonly List<KeyValuePair<Character, float>> s_found = new List<KeyValuePair<Character, float>>();
        private static readonly List<Character> s_gone = new List<Character>();

        private static Terminal.ConsoleCommand s_command;
        private static Material s_material;
        private static bool s_lookTold;
        /// <summary>
        /// The screen canvas every label, seecreatures' and seeitems', sits under. It is made in the
        /// world's scene and goes with it, so a destroyed one is made again.
        /// </summary>
        private static Canvas s_canvas;

        /// <summary>
        /// Every kind of creature the game knows, as (prefab name, shown name), both normalised,
        /// built once per ZNetScene.
        /// </summary>
        private static List<KeyValuePair<string, string>> s_known;
        private static ZNetScene s_knownFrom;

        /// <summary>
        /// One marker: an orb over the thing marked and its label on screen. seeitems and its
        /// objects use the same markers, with Item, View and At for what they mark.
        /// </summary>
        internal class Marker
        {
            public GameObject Orb;
            public Transform OrbT;
            public GameObject Label;
            public Transform LabelT;
            public TMP_Text Text;
            // The label text last set, so the text is set only when it changes.
            public string Shown = "";
            public int Stamp;
            public ItemDrop Item;
            public ZNetView View;
            public Vector3 At;
        }

        internal static string Status()
        {
            if (s_command == null) return State;
            if (s_names.Count == 0) return "added (nothing marked now)";
            return "added (marking " + s_asked + " within " + DevCommands.Metres(s_radius) + ": " + s_marked.Count.ToString() + " marked now)";
        }

        internal static void Apply(bool add)
        {
            try
            {
                if (add)
                {
                    if (s_command != null) return;
                    s_command = ConsoleCommands.Add(Name, Help, new Terminal.ConsoleEvent(Run), null, out string why);
                    if (s_command == null)
                    {
                        State = "not added: " + why;
                        TuneupsPlugin.Log?.LogWarning("Console command seecreatures not added: " + why + ".");
                        return;
                    }
                    State = "added";
                    FileLog.Setup(TuneupsPlugin.Log, "Console command seecreatures added (a cheat command: needs devcommands on): " + Usage + ".");
                    return;
                }

                // The markers go before the command, so none are left with no way to take them off.
                Clear("the seecreatures command was turned off in the settings");
                ConsoleCommands.Remove(Name, s_command);
                bool was = s_command != null;
                s_command = null;
                State = "not added: turned off in the settings";
                if (was) FileLog.Setup(TuneupsPlugin.Log, "Console command seecreatures removed (turned off in the settings).");
            }
            catch (Exception e)
            {
                TuneupsPlugin.Log?.LogWarning("Console command seecreatures: " + e.Message + "; it isn't there.");
                try { ConsoleCommands.Remove(Name, s_command); } catch { }
                s_command = null;
                State = "not added: an error (" + e.Message + ")";
            }
        }

        // ---- names ----

        // The name as the game shows it, in the player's language ("$enemy_boar" gives "Boar").
        internal static string Shown(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return Localization.instance != null ? Localization.instance.Localize(text) : text;
        }

        // Rich-text tags out: "<color=red>Rex</color>" gives "Rex", a name of tags only gives "".
        internal static string StripTags(string text) => Regex.Replace(text ?? "", "<[^>]*>", "");

        // The form names are matched in: any case, spaces optional, so only letters and digits are
        // kept, lower case ("Seeker Soldier" gives "seekersoldier").
        internal static string Norm(string text)
        {
            var sb = new StringBuilder();
            foreach (char c in StripTags(text))
            {
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        // Whether any name asked for is part of the prefab name, the shown name or the own name
        // (all normalised; "" where there is none).
        internal static bool NameMatches(List<string> names, string prefab, string shown, string own)
        {
            foreach (string n in names)
            {
                // An empty name is part of every name, so it would match everything.
                if (n.Length == 0) continue;
                if (prefab.Contains(n) || shown.Contains(n) || own.Contains(n)) return true;
            }
            return false;
        }

        internal static bool IsAll(List<string> names) => names != null && names.Contains("all");

        // Which way `to` lies from `from` on the map, one of eight points (+z is north, +x east).
        internal static string Compass(Vector3 from, Vector3 to)
        {
            double degrees = Math.Atan2(to.x - from.x, to.z - from.z) * 180.0 / Math.PI;
            return s_points[((int)Math.Round(degrees / 45.0) + 8) % 8];
        }

        // The words after the command: nothing or off clears; a number at the end is the radius,
        // kept within MinRadius..max (fallback when there is none); the rest are names, a word
        // joining the one before while isKnown knows them together ("seeker soldier" is one name,
        // "boar wolf" two). names come back normalised, shown as typed; all gives ["all"].
        internal static bool Parse(string[] args, float fallback, Func<string, bool> isKnown, float max,
            out List<string> names, out List<string> shown, out float radius, out bool clear, out string error)
        {
            names = new List<string>();
            shown = new List<string>();
            radius = fallback;
            clear = false;
            error = null;

            // args[0] is the command; blank words come from doubled spaces.
            var words = new List<string>();
            for (int i = 1; args != null && i < args.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(args[i])) words.Add(args[i].Trim());
            }
            if (words.Count == 0 || (words.Count == 1 && words[0].Equals("off", StringComparison.OrdinalIgnoreCase)))
            {
                clear = true;
                return true;
            }

            string last = words[words.Count - 1];
            // NaN parses as a number but is no radius; it stays a word.
            if (float.TryParse(last, NumberStyles.Float, CultureInfo.InvariantCulture, out float r) && !float.IsNaN(r))
            {
                radius = Math.Max(DevCommands.MinRadius, Math.Min(max, r));
                words.RemoveAt(words.Count - 1);
            }

            foreach (string w in words)
            {
                if (w.Equals("all", StringComparison.OrdinalIgnoreCase))
                {
                    names.Clear();
                    names.Add("all");
                    shown.Clear();
                    shown.Add("all");
                    return true;
                }
            }

            for (int i = 0; i < words.Count; i++)
            {
                string typed = words[i];
                while (i + 1 < words.Count && isKnown(Norm(typed + words[i + 1])))
                {
                    typed += " " + words[++i];
                }
                // A word with no letter or digit matches nothing, so it isn't kept as a name.
                if (Norm(typed).Length == 0) continue;
                names.Add(Norm(typed));
                shown.Add(typed);
            }
            if (names.Count == 0)
            {
                error = "no name to look for (a name or all goes before the radius)";
                return false;
            }
            return true;
        }

        private static List<KeyValuePair<string, string>> Known()
        {
            ZNetScene z = ZNetScene.instance;
            if (z == null) return s_known ?? new List<KeyValuePair<string, string>>();
            if (s_known != null && (object)s_knownFrom == (object)z) return s_known;

            var known = new List<KeyValuePair<string, string>>();
            foreach (GameObject g in z.m_prefabs)
            {
                Character c = g != null ? g.GetComponent<Character>() : null;
                if (c == null || c is Player) continue;
                known.Add(new KeyValuePair<string, string>(Norm(g.name), Norm(Shown(c.m_name))));
            }
            s_known = known;
            s_knownFrom = z;
            return known;
        }

        internal static bool IsKnown(string n)
        {
            if (n.Length == 0) return false;
            foreach (KeyValuePair<string, string> k in Known())
            {
                if (k.Key.Contains(n) || k.Value.Contains(n)) return true;
            }
            return false;
        }

        // Whether a loaded creature's own name holds n (tamed animals' names aren't kinds the game knows).
        private static bool IsOwnName(string n)
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c != null && Norm(OwnName(c)).Contains(n)) return true;
            }
            return false;
        }

        private static ZDO ZdoOf(Character c)
        {
            ZNetView view = c.GetComponent<ZNetView>();
            return view != null ? view.GetZDO() : null;
        }

        // The game keeps a tamed animal's own name in its ZDO under "TamedName".
        private static string OwnName(Character c) => ZdoOf(c)?.GetString("TamedName", "") ?? "";

        // The kind as the game shows it, or the prefab's name when that shows nothing.
        private static string KindName(Character c)
        {
            string n = StripTags(Shown(c.m_name)).Trim();
            return n.Length > 0 ? n : Utils.GetPrefabName(c.gameObject);
        }

        private static bool Matches(Character c) => s_all
            || NameMatches(s_names, Norm(Utils.GetPrefabName(c.gameObject)), Norm(Shown(c.m_name)), Norm(OwnName(c)));

        // ---- the command ----

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            Terminal term = args != null ? args.Context : null;
            try
            {
                Player me = Player.m_localPlayer;
                float fallback = DevCommands.Radius != null ? DevCommands.Radius.Value : DevCommands.DefaultRadius;
                if (!Parse(args != null ? args.Args : null, fallback, IsKnown, DevCommands.MaxRadius,
                    out List<string> names, out List<string> shown, out float radius, out bool clear, out string error))
                {
                    term?.AddString("seecreatures: " + error + ". Usage: " + Usage);
                    return;
                }

                // Before the player check, so seecreatures off works with no world loaded.
                if (clear)
                {
                    bool had = s_names.Count > 0;
                    string was = s_asked;
                    Clear("you cleared it");
                    term?.AddString(had ? "seecreatures: markers cleared (were on " + was + ")." : "seecreatures: nothing was marked. Usage: " + Usage);
                    return;
                }

                if (me == null)
                {
                    term?.AddString("seecreatures: no character (load a world first).");
                    return;
                }

                bool all = IsAll(names);
                // A name no kind of creature and no tamed animal around has is a typing slip, said
                // before anything is replaced. Not judged while the game's prefab list is empty.
                if (!all && Known().Count > 0)
                {
                    for (int i = 0; i < names.Count; i++)
                    {
                        if (!IsKnown(names[i]) && !IsOwnName(names[i]))
                        {
                            term?.AddString("seecreatures: no creature this game knows, nor a tamed one around you, is called anything like '" + shown[i] + "'. Usage: " + Usage);
                            return;
                        }
                    }
                }

                string replaced = s_names.Count > 0 ? s_asked : null;
                Clear(null);
                s_names.AddRange(names);
                s_asked = all ? "every creature" : string.Join(", ", shown.ToArray());
                s_all = all;
                s_radius = radius;

                DevCommands.Runner();
                Refresh();
                s_nextRefresh = Time.time + RefreshSeconds;

                string said = Summary(me.transform.position);
                if (replaced != null && replaced != s_asked) said += " (Replaces " + replaced + ".)";
                term?.AddString(said);
                if (s_logs++ < 60)
                {
                    TuneupsPlugin.Log?.LogInfo("seecreatures: asked '" + args.FullLine + "' -> " + (all ? "every creature (all)" : string.Join(" | ", names.ToArray())) + "; " + said);
                }
            }
            catch (Exception e)
            {
                term?.AddString("seecreatures: " + e.Message);
                TuneupsPlugin.Log?.LogWarning("seecreatures: " + e?.ToString());
            }
        }

        // How many were found and of which kinds, wild or tamed, led or tied (PackBeasts), and the
        // nearest: how far, which way and how far up or down.
        private static string Summary(Vector3 me)
        {
            if (s_found.Count == 0)
            {
                return "seecreatures: no " + s_asked + " within " + DevCommands.Metres(s_radius) + " right now (only creatures loaded around you count). Markers appear when one comes near, until seecreatures off.";
            }

            var by = new Dictionary<string, int>();
            var order = new List<string>();
            int tamed = 0, led = 0, tied = 0;
            foreach (KeyValuePair<Character, float> kv in s_found)
            {
                string n = KindName(kv.Key);
                if (!by.ContainsKey(n)) { by[n] = 0; order.Add(n); }
                by[n]++;
                if (kv.Key.IsTamed()) tamed++;
                int leash = ZdoOf(kv.Key)?.GetInt(KeyLeash, 0) ?? 0;
                if (leash == 1) led++;
                else if (leash != 0) tied++;
            }
            var parts = new List<string>();
            foreach (string n in order) parts.Add(n + " " + by[n].ToString());

            Character best = s_found[0].Key;
            Vector3 bp = best.transform.position;
            float dy = bp.y - me.y;
            string own = StripTags(OwnName(best)).Trim();
            string nearest = KindName(best) + (own.Length > 0 ? " '" + own + "'" : "") + ", " + DevCommands.Metres(Vector3.Distance(me, bp)) + " " +
                Compass(me, bp) + (Math.Abs(dy) >= 3f ? ", " + DevCommands.Metres(Math.Abs(dy)) + (dy < 0f ? " below" : " above") : "");

            return "seecreatures: " + s_asked + " within " + DevCommands.Metres(s_radius) + ": found " + s_found.Count.ToString() + " (" +
                (s_found.Count - tamed).ToString() + " wild, " + tamed.ToString() + " tamed" +
                (led + tied > 0 ? "; " + led.ToString() + " led, " + tied.ToString() + " tied (PackBeasts)" : "") + "): " + string.Join(", ", parts.ToArray()) +
                (s_found.Count > MostMarkers ? " (the " + MostMarkers.ToString() + " nearest are marked)" : "") + ". Nearest: " + nearest + ".";
        }

        internal static void Tick()
        {
            if (s_names.Count == 0) return;
            if (ZNetScene.instance == null)
            {
                Clear("you logged out");
                return;
            }
            if (Player.m_localPlayer == null || Time.time < s_nextRefresh) return;
            s_nextRefresh = Time.time + RefreshSeconds;
            Refresh();
        }

        private static void Refresh()
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            Vector3 pos = me.transform.position;
            float r2 = s_radius * s_radius;

            s_found.Clear();
            foreach (Character c in Character.GetAllCharacters())
            {
                // Players are never marked, nor the dead.
                if (c == null || c is Player || c.IsDead()) continue;
                float d = (c.transform.position - pos).sqrMagnitude;
                if (d > r2 || !Matches(c)) continue;
                s_found.Add(new KeyValuePair<Character, float>(c, d));
            }
            s_found.Sort((a, b) => a.Value.CompareTo(b.Value));

            s_stamp++;
            for (int i = 0; i < s_found.Count && i < MostMarkers; i++)
            {
                Character c = s_found[i].Key;
                if (!s_marked.TryGetValue(c, out Marker m))
                {
                    m = Take();
                    if (m == null) break;
                    s_marked[c] = m;
                }
                m.Stamp = s_stamp;
                string own = StripTags(OwnName(c)).Trim();
                string text = (own.Length > 0 ? own : KindName(c)) + "  " + Mathf.RoundToInt(Mathf.Sqrt(s_found[i].Value)).ToString() + " m";
                if (m.Text != null && text != m.Shown)
                {
                    m.Text.text = text;
                    m.Shown = text;
                }
            }

            s_gone.Clear();
            foreach (KeyValuePair<Character, Marker> kv in s_marked)
            {
                if (kv.Value.Stamp != s_stamp) s_gone.Add(kv.Key);
            }
            foreach (Character c in s_gone) Release(c);
        }

        // Every frame: the orbs ride over their creatures facing the camera, the labels go to
        // their screen points, and a creature that died or unloaded loses its marker.
        internal static void Follow()
        {
            if (s_marked.Count == 0) return;

            Camera cam = Utils.GetMainCamera();
            s_gone.Clear();
            foreach (KeyValuePair<Character, Marker> kv in s_marked)
            {
                Character c = kv.Key;
                Marker m = kv.Value;
                if (c == null || c.IsDead())
                {
                    s_gone.Add(c);
                }
                else
                {
                    // The same placing as seeitems' objects, with the orb higher over a creature.
                    SeeObjects.Place(m, cam, c.transform.position + Vector3.up * (Lift - SeeObjects.LiftObject));
                }
            }
            foreach (Character c in s_gone) Release(c);
        }

        internal static void TickFailed(Exception e)
        {
            if (s_errors++ < 5) TuneupsPlugin.Log?.LogWarning("seecreatures: " + e.Message);
        }

        private static void Release(Character c)
        {
            if ((object)c == null || !s_marked.TryGetValue(c, out Marker m)) return;
            s_marked.Remove(c);
            m.Shown = "";
            if (m.Orb != null) m.Orb.SetActive(false);
            if (m.Label != null) m.Label.SetActive(false);
            if (m.Orb != null || m.Label != null) s_pool.Push(m);
        }

        internal static void Clear(string why)
        {
            bool had = s_names.Count > 0 || s_marked.Count > 0;
            foreach (Marker m in s_marked.Values) Destroy(m);
            while (s_pool.Count > 0) Destroy(s_pool.Pop());
            s_marked.Clear();
            s_found.Clear();
            if (had && why != null && s_logs++ < 60)
            {
                TuneupsPlugin.Log?.LogInfo("seecreatures: markers cleared (" + why + ")" + (s_asked.Length > 0 ? ", were on " + s_asked : "") + ".");
            }
            s_names.Clear();
            s_asked = "";
            s_all = false;
        }

        // The markers went with the scene: nothing to destroy, only to forget.
        internal static void Forget(string why)
        {
            s_marked.Clear();
            s_pool.Clear();
            s_found.Clear();
            if (s_names.Count > 0 && s_logs++ < 60)
            {
                TuneupsPlugin.Log?.LogInfo("seecreatures: markers gone (" + why + "), were on " + s_asked + ".");
            }
            s_names.Clear();
            s_asked = "";
            s_all = false;
        }

        internal static void ColorChanged()
        {
            Color colour = Colour();
            if (s_material != null) s_material.color = colour;
            foreach (Marker m in s_marked.Values)
            {
                if (m.Text != null) m.Text.color = colour;
            }
            foreach (Marker m in s_pool)
            {
                if (m.Text != null) m.Text.color = colour;
            }
        }

        private static Color Colour() => DevCommands.MarkColor == null ? DevCommands.DefaultColor : DevCommands.MarkColor.Value;

        private static Marker Take()
        {
            bool spawned = s_pool.Count == 0;
            if (spawned && s_material == null) s_material = MakeMaterial("sylero_tuneups_seecreatures", Colour(), Name, ref s_lookTold);
            Marker m = spawned ? Make(s_material, Colour(), "sylero_tuneups_seecreatures_marker") : s_pool.Pop();
            if (m == null) return null;
            if (m.Orb != null) m.Orb.SetActive(true);
            if (m.Label == null && !spawned) AddLabel(m, Colour());
            // Follow shows the label once the creature is in front of the camera.
            if (m.Label != null) m.Label.SetActive(false);
            return m;
        }

        // ---- the markers, seecreatures' and seeitems' ----

        // The one material a command's orbs share: unlit, drawn over everything (walls, rock, the
        // ground), so one colour write recolours every orb. Without that shader a plain one is
        // used, said once (told), and the orbs hide behind things.
        internal static Material MakeMaterial(string name, Color colour, string who, ref bool told)
        {
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            bool through = shader != null;
            if (!through) shader = Shader.Find("Sprites/Default");
            if (!through && !told)
            {
                told = true;
                TuneupsPlugin.Log?.LogWarning(who + ": the marker look seen through walls isn't in this game" + (shader != null ? "; markers show only where nothing is in front of them." : "; no markers can be shown."));
            }
            if (shader == null) return null;

            var material = new Material(shader) { name = name, color = colour };
            if (through) material.SetInt("_ZTest", (int)CompareFunction.Always);
            // Drawn after everything else, over the world.
            material.renderQueue = 5000;
            return material;
        }

        // A marker: an orb without a collider using the shared material, and its label. Null when
        // there is no material to draw it with.
        internal static Marker Make(Material material, Color colour, string name)
        {
            if (material == null) return null;
            GameObject orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            orb.name = name;
            // Nothing may bump into a marker or be hit by one.
            UnityEngine.Object.Destroy(orb.GetComponent<Collider>());
            // Neither shader has a shadow pass, so the orb casts no shadow.
            orb.GetComponent<Renderer>().sharedMaterial = material;

            var m = new Marker { Orb = orb, OrbT = orb.transform };
            AddLabel(m, colour);
            return m;
        }

        // A label on screen for the marker, under the markers' canvas, which lives and dies with
        // the world's scene.
        internal static void AddLabel(Marker m, Color colour)
        {
            if (s_canvas == null)
            {
                GameObject c = new GameObject("sylero_tuneups_marker_labels", typeof(RectTransform));
                s_canvas = c.AddComponent<Canvas>();
                s_canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            }
            GameObject go = new GameObject((m.Orb != null ? m.Orb.name : "sylero_tuneups_marker") + "_label", typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(s_canvas.transform, false);
            // The label's bottom middle sits at the point Follow gives, just over the orb.
            rt.pivot = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(400f, 30f);
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            t.fontSize = 16f;
            t.alignment = TextAlignmentOptions.Center;
            t.raycastTarget = false;
            t.color = colour;
            t.text = "";
            m.Label = go;
            m.LabelT = rt;
            m.Text = t;
        }

        // Both objects go, if still there; the shared material is kept.
        internal static void Destroy(Marker m)
        {
            if (m == null) return;
            if (m.Orb != null) UnityEngine.Object.Destroy(m.Orb);
            if (m.Label != null) UnityEngine.Object.Destroy(m.Label);
        }
    }
}
