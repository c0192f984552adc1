using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Tuneups
{
    // Building pieces also snap at the middle of each side. While the game searches for the closest snap points, each piece's own
    // points are read, and the middles of its sides are added to that list as extra points: transforms taken out of a pool (made once,
    // under a root that never goes away and is not shown) and reused for the next search.
    //
    // Nothing adds an object to a piece, so nothing is left in a saved world.
    internal static class SideSnapFix
    {
        internal const string Section = "5 - Building";
        internal const string Key = "Side snap points";
        internal const string Description =
            "Building pieces also snap at the middle of each side, not only at their corners: a wall, floor or beam can go halfway along another, and a short piece can " +
            "sit in the middle of a long one. Works for every piece that snaps at its corners, other mods' pieces too. Only while you place a piece: nothing is added to " +
            "the pieces you have built. Off: corners only, as in the game. Can be turned on and off while you play. Each player's own setting.";

        // Sides only from this many metres
        internal const float MinSide = 0.9f;
        // The most points a piece may have of its own for its sides to be added
        internal const int MostPoints = 8;
        // The most of the pool's transforms one search takes
        internal const int MostPerSearch = 512;

        /// <summary>
        /// Each pair is a game method and the patch put on it, so TurnOff can take off just these.
        /// </summary>
        private static readonly List<KeyValuePair<MethodBase, MethodInfo>> s_patched = new List<KeyValuePair<MethodBase, MethodInfo>>();
        internal static string State = "off: not set up yet";
        internal static bool Active { get; private set; }
        // Made once, turned off, reused for every search: a transform has to hang somewhere, and one in the world's scene would be destroyed with it
        private static readonly List<Transform> s_pool = new List<Transform>();
        /// <summary>
        /// Side middles in piece space, keyed by Unity instance ID. The whole cache is dropped when
        /// it passes 4096 entries.
        /// </summary>
        private static readonly Dictionary<int, Vector3[]> s_sides = new Dictionary<int, Vector3[]>();
        private static readonly List<Vector3> s_local = new List<Vector3>();
        private static MethodInfo s_find;
        private static MethodInfo s_getPoints;
        private static bool s_searching;
        private static int s_used;
        private static int s_errors;
        private static Transform s_root;

        // How many points the latest search put in, of all the pieces around
        internal static int LastAdded { get; private set; }

        internal static ConfigEntry<bool> Bind(ConfigFile config)
        {
            return config.Bind(Section, Key, true, Description);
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
                TuneupsPlugin.Log?.LogWarning("Side snap points: " + e.Message + "; pieces snap at their corners only.");
                try { TurnOff("an error (" + e.Message + ")"); } catch { }
                // Set here as well, since TurnOff may have thrown before it set them.
                Active = false;
                State = "off: an error (" + e.Message + ")";
            }
        }

        // What these need of the game: the searches and the list of a piece's own points, and that their shape is the one the patches below are made for, by name and type
        internal static bool Find(out string why)
        {
            why = null;
            // An exact match on parameter types, two of them by-ref Transforms, so a changed
            // signature is found as missing rather than patched wrongly.
            s_find = AccessTools.DeclaredMethod(typeof(Player), "FindClosestSnapPoints", new[] { typeof(Transform), typeof(float), typeof(Transform).MakeByRefType(), typeof(Transform).MakeByRefType(), typeof(List<Piece>) });
            s_getPoints = AccessTools.DeclaredMethod(typeof(Piece), "GetSnapPoints", new[] { typeof(List<Transform>) });
            if (s_find == null || s_getPoints == null || s_find.ReturnType != typeof(bool) || s_getPoints.ReturnType != typeof(void))
            {
                why = "the game's snapping code isn't the one this fix was made for";
                return false;
            }
            return true;
        }

        private static void TurnOn()
        {
            string why;
            if (!Find(out why))
            {
                State = "off: " + why;
                TuneupsPlugin.Log?.LogWarning("Side snap points not used: " + why + ".");
                return;
            }
            Harmony harmony = TuneupsPlugin.Harmony;
            Patch(harmony, s_find, "SearchStarts", prefix: true);
            // A finalizer runs even when the search throws, so s_searching cannot stay true after
            // a failed search.
            Patch(harmony, s_find, "SearchEnds", finalizer: true);
            Patch(harmony, s_getPoints, "BeforePoints", prefix: true);
            // Priority 0 is Harmony's lowest, so this runs after postfixes of default priority,
            // and points they add count in n.
            Patch(harmony, s_getPoints, "AfterPoints", postfix: true, priority: 0);
            s_errors = 0;
            Active = true;
            State = "on";
            FileLog.Setup(TuneupsPlugin.Log, "Side snap points on.");
        }

        // One of the methods below put on the game's method, and remembered so it can be taken off again
        private static void Patch(Harmony harmony, MethodBase original, string name, bool prefix = false, bool postfix = false, bool finalizer = false, int priority = -1)
        {
            MethodInfo method = AccessTools.Method(typeof(SideSnapFix), name);
            s_patched.Add(new KeyValuePair<MethodBase, MethodInfo>(original, method));
            HarmonyMethod patch = new HarmonyMethod(method);
            // -1 leaves Harmony's default priority.
            if (priority >= 0) patch.priority = priority;
            harmony.Patch(original, prefix: prefix ? patch : null, postfix: postfix ? patch : null, finalizer: finalizer ? patch : null);
        }

        private static void TurnOff(string why)
        {
            // Taken off in reverse order of patching, one by one, so a failed removal does not
            // stop the others.
            for (int i = s_patched.Count - 1; i >= 0; i--)
            {
                try { TuneupsPlugin.Harmony.Unpatch(s_patched[i].Key, s_patched[i].Value); }
                catch (Exception e) { TuneupsPlugin.Log?.LogWarning("Side snap points: removing a patch failed: " + e.Message); }
            }
            s_patched.Clear();
            // Cleared in case patches come off during a search, so a later GetSnapPoints outside a
            // search adds nothing.
            s_searching = false;
            s_sides.Clear();
            Active = false;
            State = "off: " + why;
            FileLog.Setup(TuneupsPlugin.Log, "Side snap points off (" + why + ").");
        }

        // The search begins: the pool is used again from its first transform
        private static void SearchStarts()
        {
            s_searching = true;
            s_used = 0;
        }

        // The search is over, also when it failed
        private static void SearchEnds()
        {
            s_searching = false;
            LastAdded = s_used;
        }

        // The list a piece's points are read into runs with __state as its count before that piece's points are added (or -1 with no search on),
        // then gets the piece's sides after them.
        private static void BeforePoints(List<Transform> points, out int __state)
        {
            // -1 marks a GetSnapPoints call outside a search, or with no list, so AfterPoints
            // leaves it alone.
            __state = s_searching && points != null ? points.Count : -1;
        }

        private static void AfterPoints(Piece __instance, List<Transform> points, int __state)
        {
            // After three errors this stops adding points, but the patches stay on and Active
            // stays true until Apply runs again.
            if (__state < 0 || !s_searching || s_errors >= 3) return;
            try
            {
                // Only the points this piece just added: the list also holds points from pieces
                // read earlier in the same search.
                int n = points.Count - __state;
                // One point makes no side. Pieces with more than MostPoints are skipped.
                if (n < 2 || n > MostPoints) return;
                Vector3[] sides = SidesOf(__instance, points, __state, n);
                if (sides.Length == 0) return;
                // A side is a world position on a transform taken out of the pool
                Transform from = __instance.transform;
                foreach (Vector3 local in sides)
                {
                    Transform point = Take();
                    // The pool is used up: the sides added so far stay and the rest are dropped.
                    if (point == null) return;
                    point.position = from.TransformPoint(local);
                    points.Add(point);
                }
            }
            catch (Exception e)
            {
                if (++s_errors >= 3)
                {
                    State = "off: it stopped itself after errors (" + e.Message + ")";
                    TuneupsPlugin.Log?.LogWarning("Side snap points stopped after errors: " + e.Message + ". Pieces snap at their corners only until you restart.");
                }
            }
        }

        // A piece's sides, in its own space, the result remembered by the piece's instance number
        private static Vector3[] SidesOf(Piece piece, List<Transform> points, int start, int n)
        {
            int key = piece.GetInstanceID();
            Vector3[] sides;
            if (s_sides.TryGetValue(key, out sides)) return sides;
            // Cleared whole, not trimmed, once it holds more than 4096 pieces.
            if (s_sides.Count > 4096) s_sides.Clear();
            Transform me = piece.transform;
            s_local.Clear();
            for (int i = start; i < start + n; i++)
            {
                Transform point = points[i];
                // A destroyed point gives no sides, and nothing is cached, so the piece is worked
                // out again next time.
                if (point == null) return new Vector3[0];
                // A point hanging directly under the piece already has its position in piece
                // space.
                s_local.Add(point.parent == me ? point.localPosition : me.InverseTransformPoint(point.position));
            }
            Vector3[] got = Sides(s_local).ToArray();
            s_sides[key] = got;
            return got;
        }

        // A transform out of the pool for one point of this search: the pool is made once, grown only as far as one search needs points, and reused from zero
        // for the next. Returns null when the most is used; the points placed before that are kept
        private static Transform Take()
        {
            if (s_used >= MostPerSearch) return null;
            if (s_root == null)
            {
                GameObject root = new GameObject("Tuneups side snap points");
                // Kept across scene loads, and turned off so its points take no part in the scene.
                UnityEngine.Object.DontDestroyOnLoad(root);
                root.SetActive(false);
                s_root = root.transform;
                // A root that is gone took its children with it, so the old entries are dropped.
                s_pool.Clear();
            }
            while (s_pool.Count <= s_used) s_pool.Add(NewPoint());
            Transform point = s_pool[s_used];
            if (point == null)
            {
                // One of them was destroyed out from under the pool: replaced
                s_pool[s_used] = point = NewPoint();
            }
            s_used++;
            return point;
        }

        private static Transform NewPoint()
        {
            Transform point = new GameObject("side snap point").transform;
            point.SetParent(s_root, false);
            return point;
        }

        // The middles of a piece's sides, from its own snap points in its own space. The corners are the points on the outline: a point is one
        // when every other point lies behind it, seen from the middle of them all in its direction. The middle of two corners is a side when
        // they are far enough apart, no other corner is as near to that middle as they are, and no point or side is there already
        internal static List<Vector3> Sides(IList<Vector3> given)
        {
            List<Vector3> sides = new List<Vector3>();
            // The same point can come twice: points within a centimetre count as one
            List<Vector3> found = new List<Vector3>();
            foreach (Vector3 p in given) if (!Near(p, found, 0.01f)) found.Add(p);
            int n = found.Count;
            if (n < 2 || n > MostPoints) return sides;
            Vector3 middle = Vector3.zero;
            foreach (Vector3 p in found) middle += p;
            middle /= n;
            // The points on the outline, in the direction they lie from the middle
            List<Vector3> corners = new List<Vector3>();
            for (int i = 0; i < n; i++)
            {
                Vector3 direction = found[i] - middle;
                float length = direction.magnitude;
                // A point in the middle is no corner
                if (length < 0.05f) continue;
                direction /= length;
                float distance = Vector3.Dot(found[i], direction);
                bool outside = true;
                // The point is a corner only when every other point's projection on its direction
                // is at least 1 cm behind its own.
                for (int j = 0; j < n && outside; j++) if (j != i && Vector3.Dot(found[j], direction) > distance - 0.01f) outside = false;
                if (outside) corners.Add(found[i]);
            }
            for (int a = 0; a < corners.Count; a++)
            for (int b = a + 1; b < corners.Count; b++)
            {
                // For corners (±1,0,±1): (1,0,1) and (1,0,-1) give (1,0,0) with half 1. The
                // nearest other corner is 2.24 away, so it is a side. The diagonal gives (0,0,0)
                // with half 1.41, and (1,0,-1) lies 1.41 away, so it is not.
                Vector3 point = (corners[a] + corners[b]) * 0.5f;
                float half = (corners[a] - corners[b]).magnitude * 0.5f;
                if (half * 2f < MinSide) continue;
                bool alone = true;
                // A 2 cm margin, so a corner lying exactly half a side away from the middle still
                // rules that middle out.
                for (int c = 0; c < corners.Count && alone; c++) if (c != a && c != b && (corners[c] - point).magnitude <= half + 0.02f) alone = false;
                if (!alone) continue;
                // Within 10 cm of an existing point or an added side it is dropped, so no snap
                // point is doubled.
                if (Near(point, found, 0.1f) || Near(point, sides, 0.1f)) continue;
                sides.Add(point);
            }
            return sides;
        }

        private static bool Near(Vector3 p, List<Vector3> list, float within)
        {
            foreach (Vector3 x in list) if ((x - p).sqrMagnitude <= within * within) return true;
            return false;
        }
    }
}
