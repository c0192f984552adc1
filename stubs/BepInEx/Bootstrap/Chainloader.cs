// Stands in for BepInEx's chainloader: finds the plugins in the assemblies of a folder, orders them by their
// dependencies, registers each in PluginInfos by GUID and creates it on a GameObject (the engine then runs its
// Awake at once, and Start on the first frame).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static GameObject ManagerObject { get; private set; }

        public static void Start(string pluginFolder)
        {
            var found = new Dictionary<string, Type>();
            foreach (string file in Directory.GetFiles(pluginFolder, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(file).GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch (Exception) { continue; }
                foreach (Type t in types)
                {
                    if (t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    var meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                    if (meta != null && !found.ContainsKey(meta.GUID)) found[meta.GUID] = t;
                }
            }

            ManagerObject = ManagerObject ?? new GameObject("BepInEx_Manager");
            var done = new HashSet<string>();
            void Load(string guid)
            {
                if (!done.Add(guid) || PluginInfos.ContainsKey(guid)) return;
                Type t = found[guid];
                // What it depends on (and is here) loads first.
                foreach (BepInDependency d in t.GetCustomAttributes(typeof(BepInDependency), false))
                    if (found.ContainsKey(d.DependencyGUID)) Load(d.DependencyGUID);
                var info = new PluginInfo { Metadata = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin)), Location = t.Assembly.Location };
                PluginInfos[guid] = info;
                try { info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(t); }
                catch (Exception e) { System.Console.Error.WriteLine("Error loading [" + guid + "]: " + e); }
            }
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Load(guid);
        }
    }
}
