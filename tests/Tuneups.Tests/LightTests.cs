/*
 * Tests the light fix that fades the scene to clear midday light while flying or in the build
 * camera, and to night light when the night view key is used with the building tool in hand. The
 * fixture's weather is Misty at day fraction 0, so the game's own light is Misty's night values,
 * while the Clear setup gives the day and night targets the fix should reach. Tests step frames
 * through EngineLoop, run commands through Started.Run and read status lines from the tuneups
 * command. Plugin settings are static and outlive each test, so every change to them is undone in
 * a finally block.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using Valheim_Build_Camera;
using Xunit;
using Object = UnityEngine.Object;

namespace Tuneups.Tests
{
    public class LightTests : IDisposable
    {
        // The world's light: a camera, and the game's weather at midnight in mist, with a "Clear" weather beside it.
        private readonly Camera m_camera = new GameObject("Main Camera").AddComponent<Camera>();
        /// <summary>
        /// EnvMan's directional light; AssertLight reads its intensity and colour as the scene's
        /// sun.
        /// </summary>
        private readonly Light m_sun = new GameObject("Sun").AddComponent<Light>();
        private readonly EnvMan m_env;
        /// <summary>
        /// Kept as a field so expected values are read from it rather than repeated; while flying,
        /// the light must match these values and not the current Misty ones.
        /// </summary>
        private readonly EnvSetup m_clear = new EnvSetup
        {
            m_name = "Clear", m_lightIntensityDay = 1.5f, m_sunColorDay = new Color(1f, 0.9f, 0.8f),
            m_ambColorDay = new Color(0.6f, 0.6f, 0.55f), m_lightIntensityNight = 0.3f,
            m_sunColorNight = new Color(0.4f, 0.4f, 0.7f), m_ambColorNight = new Color(0.2f, 0.2f, 0.35f),
        };

        /// <summary>
        /// The plugin is started before EnvMan exists, and the sun is assigned before the
        /// environments are added; the two frames at the end let the game apply Misty light before
        /// the first assertion.
        /// </summary>
        public LightTests()
        {
            Started.Plugin();
            m_env = new GameObject("EnvMan").AddComponent<EnvMan>();
            m_env.m_dirLight = m_sun;
            m_env.m_environments.Add(new EnvSetup
            {
                m_name = "Misty", m_lightIntensityNight = 0.1f, m_sunColorNight = new Color(0.2f, 0.2f, 0.3f),
                m_ambColorNight = new Color(0.05f, 0.05f, 0.1f),
            });
            m_env.m_environments.Add(m_clear);
            m_env.m_currentEnv = "Misty";
            m_env.m_dayFraction = 0f;
            EngineLoop.Frames(2);
        }

        public void Dispose()
        {
            // Clears the place mode and debug fly the tests may have set, and turns noclip off
            // through its command if still on; the two frames let the fix react while EnvMan and
            // the sun still exist, before they are destroyed.
            Player p = Player.m_localPlayer;
            p.m_placeMode = false;
            p.m_debugFly = false;
            if (NoClip.On) Started.Run("noclip");
            EngineLoop.Frames(2);
            Object.Destroy(m_env.gameObject);
            Object.Destroy(m_sun.gameObject);
            Object.Destroy(m_camera.gameObject);
        }

        /// <summary>
        /// Exact float and colour equality, so a fade must have fully finished; each call follows
        /// enough frames for that.
        /// </summary>
        private void AssertLight(float intensity, Color sun, Color ambient)
        {
            Assert.Equal(intensity, m_sun.intensity);
            Assert.Equal(sun, m_sun.color);
            Assert.Equal(ambient, RenderSettings.ambientLight);
        }

        /// <summary>
        /// Misty's night values, which the game shows at day fraction 0.
        /// </summary>
        private void AssertGameLight() => AssertLight(0.1f, new Color(0.2f, 0.2f, 0.3f), new Color(0.05f, 0.05f, 0.1f));

        [Fact]
        public void NoclipFadesToClearMiddayLightButSneakingSeesTheGamesLight()
        {
            AssertGameLight();
            Started.Run("noclip");
            // Fifty frames is long enough for the fade to reach the Clear day light exactly.
            EngineLoop.Frames(50);
            AssertLight(m_clear.m_lightIntensityDay, m_clear.m_sunColorDay, m_clear.m_ambColorDay);
            Assert.Contains("Daylight while flying: on (daylight now), also in Build Camera", Started.Run("tuneups"));
            StealthSystem stealth = new GameObject("Stealth").AddComponent<StealthSystem>();
            // The stealth light level is the mean of Misty's night ambient channels, (0.05 + 0.05
            // + 0.1) / 3, even though the next line shows the scene still lit by Clear day:
            // sneaking reads the game's light, not the faded one.
            Assert.Equal((0.05f + 0.05f + 0.1f) / 3f, stealth.GetLightLevel(Vector3.zero));
            Assert.Equal(m_clear.m_ambColorDay, RenderSettings.ambientLight);
            Object.Destroy(stealth.gameObject);

            Started.Run("noclip");
            EngineLoop.Frames(50);
            AssertGameLight();
        }

        [Fact]
        public void BuildCamerasCameraGetsTheDaylightToo()
        {
            // Place mode stands for the hammer in hand; holding B for 50 frames enters the build
            // camera and lets the fade finish.
            Player.m_localPlayer.m_placeMode = true;
            EngineLoop.Press(KeyCode.B);
            EngineLoop.Frames(50);
            EngineLoop.Release(KeyCode.B);
            Assert.True(Valheim_Build_CameraPlugin.BuildCameraActive);
            AssertLight(m_clear.m_lightIntensityDay, m_clear.m_sunColorDay, m_clear.m_ambColorDay);
            Assert.Contains("Daylight while flying: on (daylight now), also in Build Camera", Started.Run("tuneups"));
            // The ending only while both settings are on.
            try
            {
                // Turning either setting off removes the ending; both are put back in finally
                // because later tests rely on them being on.
                TuneupsPlugin.DaylightBuildCamera.Value = false;
                Assert.DoesNotContain(Started.Run("tuneups"), l => l.EndsWith("also in Build Camera"));
                TuneupsPlugin.DaylightBuildCamera.Value = true;
                TuneupsPlugin.Daylight.Value = false;
                Assert.Contains("Daylight while flying: off: turned off in the settings", Started.Run("tuneups"));
            }
            finally
            {
                TuneupsPlugin.DaylightBuildCamera.Value = true;
                TuneupsPlugin.Daylight.Value = true;
            }

            // Putting the hammer away brings the camera back, and the game's light with it.
            Player.m_localPlayer.m_placeMode = false;
            // With place mode off the build camera closes, and 50 frames let the light fade back.
            EngineLoop.Frames(50);
            Assert.False(Valheim_Build_CameraPlugin.BuildCameraActive);
            AssertGameLight();
        }

        [Fact]
        public void MinusWithTheHammerFadesToNightAndBack()
        {
            Player p = Player.m_localPlayer;
            // Without place mode the key is ignored and only logged, so NightViewKey.On stays
            // false.
            EngineLoop.Press(KeyCode.Minus);
            EngineLoop.Frame();
            EngineLoop.Release(KeyCode.Minus);
            Assert.False(NightViewKey.On);
            Assert.Contains("Night view key pressed (key Minus) but not used: no building tool in hand.", Started.Log());

            p.m_placeMode = true;
            // With the hammer in hand, the same key fades to Clear's night values and shows a HUD
            // message.
            EngineLoop.Press(KeyCode.Minus);
            EngineLoop.Frames(50);
            EngineLoop.Release(KeyCode.Minus);
            AssertLight(m_clear.m_lightIntensityNight, m_clear.m_sunColorNight, m_clear.m_ambColorNight);
            Assert.Equal("Night view", MessageHud.s_shown[^1]);
            Assert.Contains("Night view with the hammer: on, key Minus (night now)", Started.Run("tuneups"));
            EngineLoop.Press(KeyCode.Minus);
            EngineLoop.Frames(50);
            EngineLoop.Release(KeyCode.Minus);
            Assert.Equal("Night view off", MessageHud.s_shown[^1]);
            AssertGameLight();

            EngineLoop.Press(KeyCode.Minus);
            // One frame is enough to switch night view on; putting the hammer away then turns it
            // off and brings the game's light back.
            EngineLoop.Frame();
            EngineLoop.Release(KeyCode.Minus);
            Assert.True(NightViewKey.On);
            p.m_placeMode = false;
            EngineLoop.Frames(50);
            Assert.False(NightViewKey.On);
            AssertGameLight();
        }

        [Fact]
        public void FadeStepsKeyRulesAndTheSharedSwitch()
        {
            // Step(0.3, true, 0.1, 1) moves up from 0.3 by 0.1 / 1 to 0.4, compared to five
            // decimals.
            Assert.Equal(0.4f, DaylightFix.Step(0.3f, true, 0.1f, 1f), 5);
            // 0.15625 is 3·0.25² − 2·0.25³; Ease(-1) gives 0 rather than the cubic's 5, so input
            // below 0 is held at 0.
            Assert.Equal(0.15625f, DaylightFix.Ease(0.25f));
            Assert.Equal(0f, DaylightFix.Ease(-1f));

            // A gap of 0.6 s between two of the game's light settings moves the fade by 0.25 s only.
            m_env.enabled = false;
            // Disabling EnvMan for 30 frames while debug flying leaves a gap between two light
            // settings; after one enabled frame the fade weight has advanced by only 0.25.
            Player.m_localPlayer.m_debugFly = true;
            EngineLoop.Frames(30);
            m_env.enabled = true;
            EngineLoop.Frame();
            Assert.Equal(0.25f, DaylightFix.Weight, 5);

            // The set key; with plain Minus also the number pad's minus; no other key, and none with modifiers.
            Assert.Equal("the number pad's minus", PressedWith(new KeyboardShortcut(KeyCode.Minus), KeyCode.KeypadMinus));
            Assert.Null(PressedWith(new KeyboardShortcut(KeyCode.Minus, KeyCode.LeftShift), KeyCode.KeypadMinus));
            Assert.Null(PressedWith(new KeyboardShortcut(KeyCode.H), KeyCode.KeypadMinus));
            Assert.Null(PressedWith(KeyboardShortcut.Empty, KeyCode.Minus));
            // PressedWith leaves the key Empty, so Minus is set back for the rest of the test and
            // for others.
            TuneupsPlugin.NightKey.Value = new KeyboardShortcut(KeyCode.Minus);

            // Daylight and night view share the light fix: it goes only when both are off.
            try
            {
                TuneupsPlugin.Daylight.Value = false;
                // Daylight off alone keeps the fix active because night view still uses it.
                Assert.True(DaylightFix.Active);
                TuneupsPlugin.NightView.Value = false;
                Assert.False(DaylightFix.Active);
                Assert.Equal("off: turned off in the settings", DaylightFix.State);
                // Turning both off gives the game's light back at once, with no frames needed.
                AssertGameLight();
            }
            finally
            {
                TuneupsPlugin.Daylight.Value = true;
                TuneupsPlugin.NightView.Value = true;
            }
            Assert.True(DaylightFix.Active);
        }

        // What Pressed answers with this key set and that key pressed; the press ends before the frame that clears it.
        private static string PressedWith(KeyboardShortcut setting, KeyCode key)
        {
            TuneupsPlugin.NightKey.Value = setting;
            EngineLoop.Press(key);
            try { return NightViewKey.Pressed(); }
            finally
            {
                TuneupsPlugin.NightKey.Value = KeyboardShortcut.Empty;
                EngineLoop.Release(key);
                EngineLoop.Frame();
            }
        }
    }
}
