// Stands in for the mod Server Devcommands (GUID server_devcommands): its plugin, which adds the console command
// find, and its fly features, which tell whether its own noclip is on for the player.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace ServerDevcommands
{
    [BepInPlugin("server_devcommands", "Server Devcommands", "1.0.0")]
    public class ServerDevcommands : BaseUnityPlugin
    {
        private void Awake() => new Terminal.ConsoleCommand("find", "[term] [max=10] [x,z,y] - Finds objects by name, nearest first.", FindCommand.Run);
    }

    public static class FindCommand
    {
        // find term [max] [x,z,y]: the networked objects whose prefab name is the term, nearest first to the given
        // position (the middle of the world when none is given), at most max of them.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Run(Terminal.ConsoleEventArgs args)
        {
            string[] a = args.Args;
            if (a.Length < 2)
            {
                args.Context.AddString("Missing the search term.");
                return;
            }
            int max = int.Parse(a.Length > 2 ? a[2] : "10", CultureInfo.InvariantCulture);
            Vector3 from = a.Length > 3 ? Position(a[3]) : Vector3.zero;
            List<ZNetView> hits = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .Where(v => string.Equals(Utils.GetPrefabName(v.gameObject), a[1], StringComparison.OrdinalIgnoreCase))
                .OrderBy(v => Vector3.Distance(v.transform.position, from)).ToList();
            args.Context.AddString($"Found {hits.Count} of {a[1]}:");
            foreach (ZNetView v in hits.Take(max))
            {
                Vector3 p = v.transform.position;
                args.Context.AddString(string.Format(CultureInfo.InvariantCulture, "{0} at {1:F1},{2:F1},{3:F1}, {4:F1} m away",
                    Utils.GetPrefabName(v.gameObject), p.x, p.z, p.y, Vector3.Distance(p, from)));
            }
        }

        // "x,z,y" (height last, may be left out).
        private static Vector3 Position(string text)
        {
            float[] v = text.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(v[0], v.Length > 2 ? v[2] : 0f, v[1]);
        }
    }

    public static class FlyFeatures
    {
        // Its own noclip setting; it applies to the local player while there is one.
        public static bool NoClip;

        public static bool NoClipPlayerEnabled() => NoClip && Player.m_localPlayer != null;
    }
}
