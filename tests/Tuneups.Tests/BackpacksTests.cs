/*
 * Checks the Tuneups fix that replaces Adventure Backpacks' prefix on ZNetView.IsOwner. With the
 * fix on, its own prefix is the only one on IsOwner, and the four kinds of view must give the same
 * answers as with the mod's own prefix. Turning the setting off must give the mod's prefix back.
 * Once a backpack proxy gets network data of its own, the fix must switch itself off for the rest
 * of the session. A second test feeds hand-written prefixes of different shapes to the code that
 * compares the mod's prefix against the shape the fix expects.
 */
using System.Linq;
using System.Reflection;
using AdventureBackpacks.Extensions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tuneups.Tests
{
    public class BackpacksTests
    {
        /// <summary>
        /// Looked up again on every access, so it is always the method Harmony currently has
        /// patches on.
        /// </summary>
        private static MethodInfo IsOwner => AccessTools.Method(typeof(ZNetView), "IsOwner");
        private static MethodInfo Awake => AccessTools.Method(typeof(ZNetView), "Awake");

        /// <summary>
        /// The live prefixes on IsOwner, as "Type.Method", in the order Harmony reports them, so a
        /// test can see whose check is running.
        /// </summary>
        private static string[] Prefixes() =>
            Harmony.GetPatchInfo(IsOwner).Prefixes.Select(p => p.PatchMethod.DeclaringType.Name + "." + p.PatchMethod.Name).ToArray();

        /// <summary>
        /// An owner of 0 leaves the ZDO as created. Any other id, such as 2, marks the object as
        /// run by that other game.
        /// </summary>
        internal static ZNetView View(string name, long owner = 0)
        {
            var view = new GameObject(name).AddComponent<ZNetView>();
            if (owner != 0) view.GetZDO().SetOwner(owner);
            return view;
        }

        // Ours, a networked object of another game, a plain object (no network data) and a backpack proxy.
        private static bool[] Answers(ZNetView[] views) => views.Select(v => v.IsOwner()).ToArray();

        [Fact]
        public void OurPrefixTakesOverAndGivesTheSameAnswersUntilAProxyHasNetworkData()
        {
            Started.Plugin();
            // While m_forceDisableInit is set, the view gets no ZDO, which makes it the plain
            // object. It is cleared at once so the views made next are networked.
            ZNetView.m_forceDisableInit = true;
            ZNetView plain = View("Stone");
            ZNetView.m_forceDisableInit = false;
            ZNetView[] views = { View("Boar"), View("Wolf", 2), plain, View("AB_BackpackProxy") };
            // Built with Adventure Backpacks' Harmony id only so that its ZNetView.Awake prefix
            // can be unpatched here and put back in finally.
            var theirs = new Harmony("vapok.mods.adventurebackpacks");
            try
            {
                Assert.Contains("Faster backpack check (Adventure Backpacks): on", Started.Run("tuneups"));
                Assert.Equal(new[] { "AdventureBackpacksFix.FastIsOwner" }, Prefixes());
                // Expected answers in order: ours true, another game's false, plain false, proxy
                // true.
                Assert.Equal(new[] { true, false, false, true }, Answers(views));

                // Switching the setting off puts the mod's own prefix back, and the answers must
                // not change.
                TuneupsPlugin.BackpacksFix.Value = false;
                Assert.Equal(new[] { "ZNetViewIsOwnerPatch.Prefix" }, Prefixes());
                Assert.Equal(new[] { true, false, false, true }, Answers(views));
                Assert.Equal("off: turned off in the settings", AdventureBackpacksFix.State);
                TuneupsPlugin.BackpacksFix.Value = true;
                Assert.Equal("on", AdventureBackpacksFix.State);

                // Without Adventure Backpacks' network setup skip, the next proxy gets network data of its own.
                theirs.Unpatch(Awake, HarmonyPatchType.Prefix, theirs.Id);
                views = views.Append(Player.m_localPlayer.GetBackpackContainerProxy().GetComponent<ZNetView>()).ToArray();
                Assert.Equal("off: it switched itself off (a backpack had network data of its own); stays off until you restart the game",
                    AdventureBackpacksFix.State);
                Assert.Equal(new[] { "ZNetViewIsOwnerPatch.Prefix" }, Prefixes());
                // After switching itself off, a request to turn the fix on is refused; it stays
                // inactive and says so in the log.
                AdventureBackpacksFix.Apply(true);
                Assert.False(AdventureBackpacksFix.Active);
                Assert.Contains("Adventure Backpacks fix stays off until you restart the game", Started.Log());
            }
            finally
            {
                // The mod's Awake prefix is put back only when it is missing, so later tests see
                // the mod as installed. The views are destroyed, the proxy added above among them.
                if (Harmony.GetPatchInfo(Awake)?.Owners.Contains(theirs.Id) != true)
                    theirs.Patch(Awake, prefix: new HarmonyMethod(typeof(AdventureBackpacks.Patches.ContainerPatches.ZNetViewAwakePatch), "Prefix"));
                foreach (ZNetView v in views) Object.Destroy(v.gameObject);
            }
        }

        // Shapes of Adventure Backpacks' IsOwner check.
        private static bool NotNeeded(ZNetView __instance, ref bool __result)
        {
            // Answers only for a proxy with no ZDO, so a networked object falls through to the
            // game's own check.
            if (__instance.GetZDO() == null && __instance.gameObject.name.StartsWith("AB_BackpackProxy")) { __result = true; return false; }
            return true;
        }

        private static bool OtherCall(ZNetView __instance, ref bool __result)
        {
            // Same answer as the mod's check, but matched with String.Contains instead of
            // StartsWith.
            if (__instance.gameObject.name.Contains("AB_BackpackProxy")) { __result = true; return false; }
            return true;
        }

        private static bool OtherText(ZNetView __instance, ref bool __result)
        {
            // Same call as the mod's check, but compares against a different text.
            if (__instance.gameObject.name.StartsWith("AB_Backpack")) { __result = true; return false; }
            return true;
        }

        [Fact]
        public void LooksLikeTellsTheShapesApart()
        {
            // Looks up one of the private shape methods above by name.
            MethodInfo Shape(string name) => AccessTools.Method(typeof(BackpacksTests), name);
            var madeFor = AccessTools.Method(typeof(AdventureBackpacks.Patches.ContainerPatches.ZNetViewIsOwnerPatch), "Prefix");

            // The mod's real prefix does not skip networked objects. NotNeeded does, through its
            // GetZDO() == null test.
            Assert.False(AdventureBackpacksFix.SkipsNetworkObjects(madeFor));
            Assert.True(AdventureBackpacksFix.SkipsNetworkObjects(Shape(nameof(NotNeeded))));
            // With false, the mod's real prefix is reported as different because it sets an
            // answer. The other two shapes are checked with true, and each differs in one step
            // only.
            Assert.False(AdventureBackpacksFix.LooksLike(madeFor, false, out string diff));
            Assert.Equal("sets an answer", diff);
            Assert.False(AdventureBackpacksFix.LooksLike(Shape(nameof(OtherCall)), true, out diff));
            Assert.Equal("calls String.Contains", diff);
            Assert.False(AdventureBackpacksFix.LooksLike(Shape(nameof(OtherText)), true, out diff));
            Assert.Equal("compares other text", diff);
        }
    }
}
