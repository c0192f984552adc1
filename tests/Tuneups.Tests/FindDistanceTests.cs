/*
 * Checks the change to Server Devcommands' find command that lists results by distance from the
 * player, and how the fix locates the command's handler. Tests run find through Started.Run and
 * read back its lines. They also build the argument list the fix passes on. A plugin type built at
 * run time is swapped in to see which command shapes turn the fix off. Each test restores the
 * setting, player position, culture or plugin entry it changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace Tuneups.Tests
{
    public class FindDistanceTests
    {
        // The boars' x positions (z the same), printed as find prints them.
        private static List<string> Found(string line) =>
            Started.Run(line).Skip(1).Select(l => l.Substring(0, l.IndexOf(',', 8))).ToList();

        [Fact]
        public void FindListsTheNearestToThePlayerFirst()
        {
            Started.Plugin();
            // Boars stand at (x, 0, x). From the player at (100, 0, 100) they are about 7, 42, 57
            // and 139 m away for x of 95, 130, 60 and 2, which is the order expected.
            var boars = new[] { 2f, 60f, 95f, 130f }.Select(x =>
            {
                var go = new GameObject("Boar(Clone)");
                go.transform.position = new Vector3(x, 0f, x);
                go.AddComponent<ZNetView>();
                return go;
            }).ToList();
            Player.m_localPlayer.transform.position = new Vector3(100f, 0f, 100f);
            try
            {
                Assert.Equal(new[] { "Boar at 95.0", "Boar at 130.0", "Boar at 60.0", "Boar at 2.0" }, Found("find boar"));
                // A count of 2 keeps only the two nearest of that order.
                Assert.Equal(new[] { "Boar at 95.0", "Boar at 130.0" }, Found("find boar 2"));
                // A typed 0,0,0 position measures from the origin instead, giving 2, 60, 95 with
                // the count of 3.
                Assert.Equal(new[] { "Boar at 2.0", "Boar at 60.0", "Boar at 95.0" }, Found("find boar 3 0,0,0"));
                Assert.Equal(new[] { "Missing the search term." }, Started.Run("find"));
                Assert.Contains("Find distance from you (Server Devcommands): on", Started.Run("tuneups"));

                TuneupsPlugin.FindFix.Value = false;
                // With the fix off, the list no longer starts with the boar nearest the player but
                // with the one nearest the origin.
                Assert.Equal("Boar at 2.0", Found("find boar")[0]);
                Assert.Contains("Find distance from you (Server Devcommands): off: turned off in the settings", Started.Run("tuneups"));
            }
            finally
            {
                TuneupsPlugin.FindFix.Value = true;
                Player.m_localPlayer.transform.position = Vector3.zero;
                boars.ForEach(UnityEngine.Object.Destroy);
            }
        }

        [Fact]
        public void WithPositionFillsTheCountAddsXzyAndKeepsATypedPosition()
        {
            Started.Plugin();
            CultureInfo was = CultureInfo.CurrentCulture;
            // A German culture would write 12.5 as "12,5", so the expected text shows the position
            // is written with a point and commas only between values.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var p = new Vector3(12.5f, 30f, -4f);
                // A missing count becomes 10, and the position is appended as x, z, y: 12.5, -4,
                // 30.
                Assert.Equal(new[] { "find", "boar", "10", "12.5,-4,30" }, FindDistanceFix.WithPosition(new[] { "find", "boar" }, p));
                // When a count and a position were already typed, null comes back and the typed
                // arguments are used unchanged.
                Assert.Null(FindDistanceFix.WithPosition(new[] { "find", "boar", "3", "1,2,3" }, p));
            }
            finally { CultureInfo.CurrentCulture = was; }
        }

        // A Server Devcommands of its own: a FindCommand with two void methods taking the console arguments, the
        // given number of them loading find's missing-term message.
        [Theory]
        [InlineData(0, "off: its find command isn't the one this fix was made for")]
        [InlineData(2, "off: it has more than one find command")]
        public void TheHandlerIsTheOneMethodLoadingTheMissingTermMessage(int handlers, string state)
        {
            Started.Plugin();
            // The assembly name carries the handler count, so each row defines an assembly of its
            // own.
            ModuleBuilder mod = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("FindShapes" + handlers),
                AssemblyBuilderAccess.Run).DefineDynamicModule("FindShapes");
            TypeBuilder find = mod.DefineType("ServerDevcommands.FindCommand", TypeAttributes.Public);
            for (int i = 0; i < 2; i++)
            {
                ILGenerator il = find.DefineMethod("Run" + i, MethodAttributes.Public | MethodAttributes.Static, typeof(void),
                    new[] { typeof(Terminal.ConsoleEventArgs) }).GetILGenerator();
                // The first handlers methods load the missing-term text; the rest load "Found:",
                // so the count of matching methods is exactly the row's number.
                il.Emit(OpCodes.Ldstr, i < handlers ? "Missing the search term." : "Found:");
                il.Emit(OpCodes.Pop);
                il.Emit(OpCodes.Ret);
            }
            find.CreateType();
            Type plugin = mod.DefineType("ServerDevcommands.Plugin", TypeAttributes.Public, typeof(BaseUnityPlugin)).CreateType();
            var go = new GameObject("FindShapes");
            var info = new PluginInfo();
            // The plugin instance is set on the PluginInfo through reflection.
            typeof(PluginInfo).GetProperty(nameof(PluginInfo.Instance)).SetValue(info, go.AddComponent(plugin));
            PluginInfo real = Chainloader.PluginInfos[FindDistanceFix.Guid];
            // The built plugin takes the real one's place in the chainloader's list, under the
            // guid the fix looks up.
            Chainloader.PluginInfos[FindDistanceFix.Guid] = info;
            try
            {
                FindDistanceFix.Apply(false);
                // Turning the fix off and on again makes it look for the handler anew, now in the
                // built plugin.
                FindDistanceFix.Apply(true);
                Assert.Equal(state, FindDistanceFix.State);
            }
            finally
            {
                FindDistanceFix.Apply(false);
                Chainloader.PluginInfos[FindDistanceFix.Guid] = real;
                // With the real plugin back, applying again finds its handler, so later tests see
                // the fix on.
                FindDistanceFix.Apply(true);
                UnityEngine.Object.Destroy(go);
            }
        }
    }
}
