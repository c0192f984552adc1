/*
 * Replaces what the screen shows with clear-weather light while the player flies, and restores the
 * game's own light for the sneaking check. Find uses reflection and a read of SetEnv's IL to check
 * the game's lighting code, and caches its shader property ids; TurnOn installs patches only after
 * Find passes. On each SetEnv call, AfterSetEnv moves two fade weights, reads the light the game
 * just set into s_real, blends it into s_shown and writes that back. The prefix and finalizer on
 * the sneaking check swap s_real in and s_shown back out around the check, so both rely on the
 * latest postfix run. TurnOff first puts the light back, then removes every recorded patch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;


namespace Tuneups;

/// <summary>
/// Daylight while flying (setting "Daylight while flying"). While you fly (Server Devcommands' or Infinity Hammer's
/// fly mode), what you see is the game's own bright, clear midday light: sun, sky light and clouds as on a clear day,
/// and the fog is no thicker than on a clear day. It fades in over a second when you start to fly and out over a second
/// when you stop, so neither nightfall nor flying flips the light at once. Only what you see changes: the time of day,
/// night and day, weather, sleeping, crops and creatures stay as they are, and other players see their own light.
///
/// The game sets the light in one method, EnvMan.SetEnv, and its sneaking check reads the light and the sun. One
/// postfix on SetEnv reads the light the game has just set, blends it toward the clear weather's midday light (or its
/// night light for the night view) and writes the result everywhere the game wrote its own. While the sneaking check
/// runs, the game's own light is put back, so sneaking works as without the fix.
/// </summary>
internal static class DaylightFix
{
    internal const string Section = "5 - Building";
    internal const string Key     = "Daylight while flying";
    internal const string Description =
        "While you fly (the fly mode that Server Devcommands' and Infinity Hammer's fly turn on), your screen shows the world in clear midday light, also at night and in caves: " +
        "sun, sky light and clouds as on a clear day, and fog no thicker than on a clear day. It fades in and out over about a second when you start and stop flying. " +
        "Only what you see changes: the time of day, night and day, weather, sleeping, crops and creatures stay as they are, and other players see their own light. " +
        "Can be turned on and off while you play. Each player's own setting.";
    /// <summary>
    /// Seconds for a full fade: Step moves a weight by elapsed / FadeSeconds, so a 0.02 s frame
    /// moves it by 0.02.
    /// </summary>
    internal const float FadeSeconds = 1f;
    /// <summary>
    /// Matched against EnvSetup.m_name in FindClear; when no environment has this name, AfterSetEnv
    /// uses the environment passed to SetEnv instead.
    /// </summary>
    private  const string ClearWeather = "Clear";

    /// <summary>
    /// The reason Find gives for every mismatch on SetEnv's side, and the text GiveUp and State
    /// show with it.
    /// </summary>
    private const string LightingChanged = "the game's lighting code isn't the one this fix was made for";

    /// <summary>
    /// Filled in by Find; the int ids are read from EnvMan's own static fields, so Write sets the
    /// same shader properties the game sets.
    /// </summary>
    private static MethodInfo s_setEnv;
    private static MethodInfo s_lightLevel;
    private static FieldInfo s_sunFogField;
    private static int s_sunDirId;
    private static int s_skyboxSunDirId;
    private static int s_sunFogColorId;
    private static int s_sunColorId;
    private static int s_ambientColorId;
    private static int s_auroraId;
    private static int s_opacityId;
    private static Type s_shaftsType;
    private static FieldInfo s_shaftsColor;

    /// <summary>
    /// The EnvMan that last called SetEnv; when a different instance calls, Weight restarts at 0
    /// and the frame clock resets, so a new EnvMan fades in from the game's light.
    /// </summary>
    private static EnvMan s_env;
    private static Light s_sun;
    /// <summary>
    /// s_real is the light the game set in the latest SetEnv call and s_shown is what was written
    /// over it; PutBack and the sneaking swap write one or the other back.
    /// </summary>
    private static Lighting s_real;
    private static Lighting s_shown;
    /// <summary>
    /// True only once Write has finished in the current SetEnv call; it is cleared before any early
    /// return, so PutBack and the sneaking swap do nothing on frames the game's light was left
    /// alone.
    /// </summary>
    private static bool s_applied;
    /// <summary>
    /// Set by the prefix only when its swap succeeded, so the finalizer writes s_shown back only
    /// over a swap that really happened.
    /// </summary>
    private static bool s_swapped;
    /// <summary>
    /// False while both weights are 0; the first faded frame after that writes one log line, at
    /// most six in all (s_fadeLogs).
    /// </summary>
    private static bool s_fading;
    private static int s_fadeLogs;
    /// <summary>
    /// -1 means no earlier frame, so the first elapsed time is 0 and the weights don't move on that
    /// call.
    /// </summary>
    private static float s_lastTime = -1f;

    internal const string BuildCameraKey = "Daylight in the build camera";
    internal const string BuildCameraDescription =
        "While Build Camera's camera is out, your screen gets the same clear midday light as while you fly. Only what you see changes, as with Daylight while flying (which must be on too). " +
        "Nothing happens without Build Camera. Off: daylight only while you fly. Can be turned on and off while you play. Each player's own setting.";
    /// <summary>
    /// Looked up once, on the first BuildCamera call with the setting on; s_buildCameraLooked stops
    /// repeated lookups even when nothing was found.
    /// </summary>
    private static FieldInfo s_buildCamera;
    private static bool s_buildCameraLooked;

    // Every patch this installed, unpatched again when this fix is turned off while the game is running.
    private static readonly List<KeyValuePair<MethodBase, MethodInfo>> s_patched =
        new List<KeyValuePair<MethodBase, MethodInfo>>();

    internal static bool Active { get; private set; }

    /// <summary>
    /// How far the screen is faded toward the clear midday light: 0 the game's light, 1 the clear midday light.
    /// </summary>
    internal static float Weight { get; private set; }

    /// <summary>
    /// How far the screen is faded toward the clear night light (the night view).
    /// </summary>
    internal static float NightWeight { get; private set; }

    /// <summary>
    /// Human-readable status; every path that turns the fix on or off sets it, and "off: " is
    /// followed by the reason.
    /// </summary>
    internal static string State = "off: not set up yet";

    /// <summary>
    /// The light as it is set on the screen: the sun's rotation, the sky's sun, the sun, the fog, the ambient,
    /// the aurora and the clouds.
    /// </summary>
    internal struct Lighting
    {
        /// <summary>
        /// SunRotation and SkySun are not mixed by Blend; AfterSetEnv slerps the rotations itself
        /// and stores SkySun as a direction.
        /// </summary>
        public Quaternion SunRotation;
        public Vector3 SkySun;
        public float SunIntensity;
        public Color SunColor;
        public Color FogColor;
        public float FogDensity;
        public Color Ambient;
        public Color SunFog;
        public float Aurora;
        public float Clouds;
        /// <summary>
        /// True only when Read found a clouds material; when false, Write leaves the cloud opacity
        /// alone.
        /// </summary>
        public bool HasClouds;
    }

    /// <summary>
    /// The setting defaults to on.
    /// </summary>
    internal static ConfigEntry<bool> Bind(ConfigFile config)
    {
        return config.Bind(Section, Key, true, Description);
    }

    /// <summary>
    /// Turning on while already active, and off while already inactive (apart from the State text),
    /// do nothing. When anything throws, TurnOff is tried, and Active and State are set afterwards
    /// in case TurnOff throws too.
    /// </summary>
    internal static void Apply(bool on)
    {
        try
        {
            if (on && !Active)
                TurnOn();
            else if (!on && Active)
                TurnOff("turned off in the settings");
            else if (!on)
                State = "off: turned off in the settings";
        }
        catch (Exception e)
        {
            TuneupsPlugin.Log?.LogWarning(Key + ": " + e.Message + "; the light is left as the game makes it.");
            try { TurnOff("an error (" + e.Message + ")"); }
            catch { }
            Active = false;
            State = "off: an error (" + e.Message + ")";
        }
    }

    /// <summary>
    /// Nothing is patched unless Find passes. The SetEnv postfix runs at Priority.Last, after other
    /// postfixes on SetEnv, so s_real includes their changes. On GetLightLevel, the finalizer runs
    /// even when the check throws, so the shown light always comes back after a swap.
    /// </summary>
    private static void TurnOn()
    {
        string why;
        if (!Find(out why))
        {
            State = "off: " + why;
            TuneupsPlugin.Log?.LogWarning(Key + " not used: " + why + ".");
            return;
        }
        Harmony harmony = TuneupsPlugin.Harmony;
        Patch(harmony, s_setEnv, "AfterSetEnv", postfix: true, priority: Priority.Last);
        Patch(harmony, s_lightLevel, "BeforeLightLevel", prefix: true);
        Patch(harmony, s_lightLevel, "AfterLightLevel", finalizer: true);
        Active = true;
        State = "on";
        FileLog.Setup(TuneupsPlugin.Log, Key + " on.");
    }

    /// <summary>
    /// PutBack runs first, while s_env and s_sun still hold the last frame, so the game's light is
    /// on screen before the patches go. Patches come off in reverse order; a failing one is logged
    /// and the rest are still removed.
    /// </summary>
    private static void TurnOff(string why)
    {
        try
        {
            PutBack();
        }
        catch (Exception e)
        {
            TuneupsPlugin.Log?.LogWarning(Key + ": putting the game's light back failed: " + e.Message);
        }
        for (int i = s_patched.Count - 1; i >= 0; i--)
        {
            try
            {
                TuneupsPlugin.Harmony.Unpatch(s_patched[i].Key, s_patched[i].Value);
            }
            catch (Exception e)
            {
                TuneupsPlugin.Log?.LogWarning(Key + ": removing a patch failed: " + e.Message);
            }
        }
        s_patched.Clear();
        Weight = 0f;
        NightWeight = 0f;
        s_fading = false;
        Active = false;
        State = "off: " + why;
        FileLog.Setup(TuneupsPlugin.Log, Key + " off (" + why + ").");
    }

    /// <summary>
    /// Called when the SetEnv postfix throws; this State overwrites the one TurnOff sets.
    /// </summary>
    private static void GiveUp(string why)
    {
        TuneupsPlugin.Log?.LogWarning(Key + " switched itself off: " + why + ". The light is the game's own again.");
        try { TurnOff(why); }
        catch { }
        State = "off: it switched itself off (" + why + ")";
    }

    /// <summary>
    /// One HarmonyMethod is handed to whichever slot the flags pick; a priority of -1 keeps
    /// Harmony's default.
    /// </summary>
    private static void Patch(Harmony harmony, MethodBase original, string name, bool prefix = false, bool postfix = false, bool finalizer = false, int priority = -1)
    {
        MethodInfo method = AccessTools.Method(typeof(DaylightFix), name);
        s_patched.Add(new KeyValuePair<MethodBase, MethodInfo>(original, method));
        HarmonyMethod patch = new HarmonyMethod(method);
        if (priority >= 0) patch.priority = priority;
        harmony.Patch(original, prefix ? patch : null, postfix ? patch : null, null, finalizer ? patch : null);
    }

    /// <summary>
    /// Each check returns false with a reason on the first mismatch; the cached ids are assigned
    /// only after every check passes.
    /// </summary>
    internal static bool Find(out string why)
    {
        why = null;
        s_setEnv = AccessTools.DeclaredMethod(typeof(EnvMan), "SetEnv",
            new[] { typeof(EnvSetup), typeof(float), typeof(float), typeof(float), typeof(float), typeof(float) });
        if (s_setEnv == null || s_setEnv.ReturnType != typeof(void) || s_setEnv.IsStatic)
        {
            why = LightingChanged;
            return false;
        }
        s_sunFogField = AccessTools.Field(typeof(EnvMan), "m_sunFogColor");
        if (s_sunFogField == null || s_sunFogField.FieldType != typeof(Color) || s_sunFogField.IsStatic)
        {
            why = LightingChanged;
            return false;
        }
        // The order matters: values[0..6] are copied into the id fields in this order further
        // down.
        string[] ids = { "s_sunDir", "s_skyboxSunDir", "s_sunFogColor", "s_sunColor", "s_ambientColor", "s_auroraIntensity", "s_opacity" };
        int[] values = new int[ids.Length];
        for (int i = 0; i < ids.Length; i++)
        {
            FieldInfo field = AccessTools.Field(typeof(EnvMan), ids[i]);
            if (field == null || !field.IsStatic || field.FieldType != typeof(int))
            {
                why = LightingChanged;
                return false;
            }
            values[i] = (int)field.GetValue(null);
        }
        // fields collects the names of EnvMan fields that SetEnv's IL uses, and calls collects
        // "Type.Method" names of what it calls. SetEnv must use every id field, m_sunFogColor,
        // m_dirLight and m_clouds, and make every call in writes; these are the things Write
        // overwrites.
        List<Instruction> code = IL.Read(s_setEnv);
        HashSet<string> fields = new HashSet<string>(code
            .Where(c => c.Operand is FieldInfo field && field.DeclaringType == typeof(EnvMan))
            .Select(c => ((FieldInfo)c.Operand).Name));
        HashSet<string> calls = new HashSet<string>(code
            .Where(c => c.Operand is MethodBase method && method.DeclaringType != null)
            .Select(c => ((MethodBase)c.Operand).DeclaringType.Name + "." + ((MethodBase)c.Operand).Name));
        string[] writes =
        {
            "RenderSettings.set_fogColor", "RenderSettings.set_fogDensity", "RenderSettings.set_ambientLight",
            "Light.set_intensity", "Light.set_color", "Transform.set_rotation",
            "Shader.SetGlobalVector", "Shader.SetGlobalColor", "Shader.SetGlobalFloat", "Material.SetFloat"
        };
        if (!ids.All(fields.Contains) || !fields.Contains("m_sunFogColor") || !fields.Contains("m_dirLight")
            || !fields.Contains("m_clouds") || !writes.All(calls.Contains))
        {
            why = LightingChanged;
            return false;
        }
        s_lightLevel = AccessTools.DeclaredMethod(typeof(StealthSystem), "GetLightLevel", new[] { typeof(Vector3) });
        if (s_lightLevel == null || s_lightLevel.ReturnType != typeof(float))
        {
            why = "the game's sneaking light check isn't the one this fix was made for";
            return false;
        }
        // The sneaking check must read nothing that the swap leaves changed, since
        // PutSneakingLight restores only ambient light and the sun's intensity, color and
        // rotation.
        string read = ReadsLightNotGivenBack(s_lightLevel);
        if (read != null)
        {
            why = "the game's sneaking light check reads light this fix doesn't give back (" + read + ")";
            return false;
        }
        s_sunDirId = values[0];
        s_skyboxSunDirId = values[1];
        s_sunFogColorId = values[2];
        s_sunColorId = values[3];
        s_ambientColorId = values[4];
        s_auroraId = values[5];
        s_opacityId = values[6];
        // Optional: when SunShafts or a Color sunColor field is missing, Write skips the sun
        // shafts color.
        s_shaftsType = OtherMods.Game("UnityStandardAssets.ImageEffects.SunShafts", "assembly_sunshafts");
        s_shaftsColor = s_shaftsType != null ? AccessTools.Field(s_shaftsType, "sunColor") : null;
        if (s_shaftsColor != null && s_shaftsColor.FieldType != typeof(Color))
            s_shaftsColor = null;
        return true;
    }

    /// <summary>
    /// The first thing a method reads of the light that the sneaking check's swap does not put back, or null.
    /// </summary>
    internal static string ReadsLightNotGivenBack(MethodBase method)
    {
        foreach (Instruction instruction in IL.Read(method))
        {
            MethodBase called = instruction.Operand as MethodBase;
            if (called == null || called.DeclaringType == null) continue;
            string name = called.DeclaringType.Name + "." + called.Name;
            if ((called.DeclaringType == typeof(RenderSettings) && called.Name.StartsWith("get_")
                    && name != "RenderSettings.get_ambientLight" && name != "RenderSettings.get_ambientIntensity")
                || (called.DeclaringType == typeof(Shader) && called.Name.StartsWith("GetGlobal"))
                || called.DeclaringType == typeof(Material)
                || called.DeclaringType == typeof(EnvMan))
                return name;
        }
        return null;
    }

    /// <summary>
    /// Moves linearly toward 1 (flying) or 0. Weight 0.3, flying, elapsed 0.1, seconds 1 gives a
    /// step of 0.1 and a result of 0.4. Weight 0.95 with the same step lands exactly on 1 instead
    /// of overshooting. Negative elapsed counts as 0, and seconds of 0 or less jumps straight to
    /// the goal.
    /// </summary>
    internal static float Step(float weight, bool flying, float elapsed, float seconds)
    {
        float goal = flying ? 1f : 0f;
        float step = seconds > 0f ? Math.Max(0f, elapsed) / seconds : 1f;
        if (Math.Abs(goal - weight) <= step) return goal;
        return weight + (goal > weight ? step : -step);
    }

    /// <summary>
    /// Smoothstep after clamping to 0..1: Ease(0.25) = 0.0625 × 2.5 = 0.15625 and Ease(0.5) = 0.5,
    /// so fades start and end slowly.
    /// </summary>
    internal static float Ease(float w)
    {
        w = Math.Max(0f, Math.Min(1f, w));
        return w * w * (3f - 2f * w);
    }

    /// <summary>
    /// Fog density is the lower of the game's and the clear day's, so the fade never thickens fog.
    /// Rotations and HasClouds stay the game's.
    /// </summary>
    internal static Lighting Midday(EnvSetup clear, Lighting real)
    {
        return new Lighting
        {
            SunRotation = real.SunRotation,
            SkySun = real.SkySun,
            SunIntensity = clear.m_lightIntensityDay,
            SunColor = clear.m_sunColorDay,
            FogColor = clear.m_fogColorDay,
            FogDensity = Math.Min(real.FogDensity, clear.m_fogDensityDay),
            Ambient = clear.m_ambColorDay,
            SunFog = clear.m_fogColorSunDay,
            Aurora = clear.m_auroraIntensityDay,
            Clouds = clear.m_cloudOpacityDay,
            HasClouds = real.HasClouds
        };
    }

    /// <summary>
    /// The same as Midday, using the clear weather's night values.
    /// </summary>
    internal static Lighting Midnight(EnvSetup clear, Lighting real)
    {
        return new Lighting
        {
            SunRotation = real.SunRotation,
            SkySun = real.SkySun,
            SunIntensity = clear.m_lightIntensityNight,
            SunColor = clear.m_sunColorNight,
            FogColor = clear.m_fogColorNight,
            FogDensity = Math.Min(real.FogDensity, clear.m_fogDensityNight),
            Ambient = clear.m_ambColorNight,
            SunFog = clear.m_fogColorSunNight,
            Aurora = clear.m_auroraIntensityNight,
            Clouds = clear.m_cloudOpacityNight,
            HasClouds = real.HasClouds
        };
    }

    /// <summary>
    /// k = 0 gives from and k = 1 gives to; Mix(2, 0, 0.25) = 1.5. Colors mix channel by channel,
    /// alpha included.
    /// </summary>
    internal static Lighting Blend(Lighting from, Lighting to, float k)
    {
        return new Lighting
        {
            SunRotation = from.SunRotation,
            SkySun = from.SkySun,
            SunIntensity = Mix(from.SunIntensity, to.SunIntensity, k),
            SunColor = Mix(from.SunColor, to.SunColor, k),
            FogColor = Mix(from.FogColor, to.FogColor, k),
            FogDensity = Mix(from.FogDensity, to.FogDensity, k),
            Ambient = Mix(from.Ambient, to.Ambient, k),
            SunFog = Mix(from.SunFog, to.SunFog, k),
            Aurora = Mix(from.Aurora, to.Aurora, k),
            Clouds = Mix(from.Clouds, to.Clouds, k),
            HasClouds = from.HasClouds
        };
    }

    private static float Mix(float a, float b, float k)
    {
        return a * (1f - k) + b * k;
    }

    private static Color Mix(Color a, Color b, float k)
    {
        return new Color(Mix(a.r, b.r, k), Mix(a.g, b.g, k), Mix(a.b, b.b, k), Mix(a.a, b.a, k));
    }

    /// <summary>
    /// The three rotations share their first two factors. MiddaySun ends with +90 about x,
    /// MidnightSun with -90, and MidnightMoon adds a further 180 about x on top of MidnightSun.
    /// </summary>
    private static Quaternion MiddaySun(float sunAngle)
    {
        return Quaternion.Euler(-90f + sunAngle, 0f, 0f) * Quaternion.Euler(0f, -90f, 0f) * Quaternion.Euler(90f, 0f, 0f);
    }

    private static Quaternion MidnightSun(float sunAngle)
    {
        return Quaternion.Euler(-90f + sunAngle, 0f, 0f) * Quaternion.Euler(0f, -90f, 0f) * Quaternion.Euler(-90f, 0f, 0f);
    }

    private static Quaternion MidnightMoon(float sunAngle)
    {
        return Quaternion.Euler(-90f + sunAngle, 0f, 0f) * Quaternion.Euler(0f, -90f, 0f) * Quaternion.Euler(-90f, 0f, 0f)
             * Quaternion.Euler(180f, 0f, 0f);
    }

    /// <summary>
    /// The rotation of the sky's sun: the light's own, turned over when the light is the moon.
    /// </summary>
    private static Quaternion SkySunRotation(Lighting real)
    {
        // The light's direction is its negated forward. When the sky's sun points the other way
        // (dot below 0, and also for NaN because of the negated >=), the light is taken to be the
        // moon and its rotation is turned 180 about x.
        Vector3 light = -(real.SunRotation * Vector3.forward);
        if (!(Vector3.Dot(real.SkySun, light) >= 0f))
            return real.SunRotation * Quaternion.Euler(180f, 0f, 0f);
        return real.SunRotation;
    }

    /// <summary>
    /// Whether the player flies, or Build Camera's camera is out, which counts the same.
    /// </summary>
    internal static bool Flying()
    {
        // Without a local player, only Build Camera can count as flying.
        Player player = Player.m_localPlayer;
        return (player != null && player.IsDebugFlying()) || BuildCamera();
    }

    internal static bool BuildCameraFound
    {
        get { return s_buildCamera != null; }
    }

    /// <summary>
    /// Whether Build Camera's camera is out, which counts the same as flying.
    /// </summary>
    internal static bool BuildCamera()
    {
        // Needs its setting on; a null setting counts as off.
        if (TuneupsPlugin.DaylightBuildCamera == null || !TuneupsPlugin.DaylightBuildCamera.Value) return false;
        if (!s_buildCameraLooked)
        {
            s_buildCameraLooked = true;
            Type plugin = OtherMods.Find("Modder.BuildCameraCHE", "Build Camera", "Valheim_Build_Camera.Valheim_Build_CameraPlugin");
            FieldInfo field = plugin != null ? AccessTools.Field(plugin, "BuildCameraActive") : null;
            s_buildCamera = field != null && field.IsStatic && field.FieldType == typeof(bool) ? field : null;
            if (s_buildCamera != null)
                FileLog.Info(TuneupsPlugin.Log, Key + ": also in Build Camera's camera.");
            else if (plugin != null)
                TuneupsPlugin.Log?.LogWarning(Key + ": Build Camera is there but not the one this was made for; " +
                    "daylight only while flying.");
        }
        if (s_buildCamera == null) return false;
        // If reading the field throws, it is dropped, so later calls return false without trying
        // again.
        try { return (bool)s_buildCamera.GetValue(null); }
        catch { s_buildCamera = null; return false; }
    }

    /// <summary>
    /// The first environment with the clear name; null when the list is null or has none.
    /// </summary>
    private static EnvSetup FindClear(EnvMan env)
    {
        List<EnvSetup> environments = env.m_environments;
        if (environments == null) return null;
        foreach (EnvSetup setup in environments)
        {
            if (setup != null && setup.m_name == ClearWeather)
                return setup;
        }
        return null;
    }

    internal static void AfterSetEnv(EnvMan __instance, EnvSetup env)
    {
        try
        {
            // A new EnvMan instance restarts the fade and the frame clock.
            if (__instance != s_env)
            {
                s_env = __instance;
                Weight = 0f;
                s_lastTime = -1f;
            }
            // Cleared before any early return below, so the sneaking swap and PutBack act only on
            // light written in this call.
            s_applied = false;
            Camera camera = Utils.GetMainCamera();
            Light sun = __instance.m_dirLight;
            if (camera == null || sun == null) return;
            float time = Time.unscaledTime;
            // The gap is clamped to 0.25 s, so after a 2 s stall the weight moves at most a
            // quarter of the way, not all of it.
            float elapsed = s_lastTime < 0f ? 0f : Math.Max(0f, Math.Min(0.25f, time - s_lastTime));
            s_lastTime = time;
            // A null Daylight setting counts as on; NightWeight follows the night view key whether
            // or not the player flies.
            Weight = Step(Weight, (TuneupsPlugin.Daylight == null || TuneupsPlugin.Daylight.Value) && Flying(), elapsed, FadeSeconds);
            NightWeight = Step(NightWeight, NightViewKey.On, elapsed, FadeSeconds);
            // With both weights at 0, the game's light is left exactly as SetEnv set it.
            if (Weight <= 0f && NightWeight <= 0f)
            {
                s_fading = false;
                return;
            }
            EnvSetup clear = FindClear(__instance) ?? env;
            if (clear == null) return;
            s_sun = sun;
            // Read runs after SetEnv and every earlier postfix have written, so s_real is the
            // game's final light for this frame.
            s_real = Read(__instance, sun);
            float day = Ease(Weight);
            float night = Ease(NightWeight);
            // The day blend uses the eased weight. The light's rotation and the sky's sun are
            // slerped toward the midday sun separately, because the sky's sun may be flipped
            // relative to the light at night.
            s_shown = Blend(s_real, Midday(clear, s_real), day);
            s_shown.SunRotation = Quaternion.Slerp(s_real.SunRotation, MiddaySun(clear.m_sunAngle), day);
            Quaternion sky = Quaternion.Slerp(SkySunRotation(s_real), MiddaySun(clear.m_sunAngle), day);
            // The night blend goes on top of the day blend, so as NightWeight rises the night view
            // overrides daylight.
            if (night > 0f)
            {
                Quaternion rotation = s_shown.SunRotation;
                s_shown = Blend(s_shown, Midnight(clear, s_real), night);
                s_shown.SunRotation = Quaternion.Slerp(rotation, MidnightMoon(clear.m_sunAngle), night);
                sky = Quaternion.Slerp(sky, MidnightSun(clear.m_sunAngle), night);
            }
            s_shown.SkySun = -(sky * Vector3.forward);
            // The log compares heights (y) of the game's sky sun and light with their targets,
            // only on the first faded frame.
            if (!s_fading && s_fadeLogs < 6)
            {
                s_fadeLogs++;
                Vector3 light = -(s_real.SunRotation * Vector3.forward);
                Quaternion skyGoal = NightViewKey.On ? MidnightSun(clear.m_sunAngle) : MiddaySun(clear.m_sunAngle);
                Quaternion lightGoal = NightViewKey.On ? MidnightMoon(clear.m_sunAngle) : MiddaySun(clear.m_sunAngle);
                TuneupsPlugin.Log?.LogInfo((NightViewKey.On ? "Night view" : Key) + ": fading in from the game's light: sky sun height " +
                    Height(s_real.SkySun) + ", light height " + Height(light) +
                    (Vector3.Dot(s_real.SkySun, light) < 0f ? " (night: the light is the moon)" : "") +
                    "; the sky's sun goes to height " + Height(-(skyGoal * Vector3.forward)) +
                    ", the light to " + Height(-(lightGoal * Vector3.forward)) + ".");
            }
            s_fading = true;
            Write(__instance, sun, camera, s_shown);
            s_applied = true;
        }
        catch (Exception e)
        {
            GiveUp("setting the light failed: " + e.Message);
        }
    }

    private static string Height(Vector3 v)
    {
        return v.y.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Clouds stays 0 and HasClouds false when there is no clouds renderer or material.
    /// </summary>
    private static Lighting Read(EnvMan env, Light sun)
    {
        Lighting light = new Lighting
        {
            SunRotation = sun.transform.rotation,
            SkySun = Shader.GetGlobalVector(s_skyboxSunDirId),
            SunIntensity = sun.intensity,
            SunColor = sun.color,
            FogColor = RenderSettings.fogColor,
            FogDensity = RenderSettings.fogDensity,
            Ambient = RenderSettings.ambientLight,
            SunFog = (Color)s_sunFogField.GetValue(env),
            Aurora = Shader.GetGlobalFloat(s_auroraId)
        };
        Material clouds = env.m_clouds != null ? env.m_clouds.material : null;
        if (clouds != null)
        {
            light.Clouds = clouds.GetFloat(s_opacityId);
            light.HasClouds = true;
        }
        return light;
    }

    /// <summary>
    /// The sun is placed 3000 units behind the camera along its forward. _SunDir gets the negated
    /// forward after the rotation is set, and the global sun color is premultiplied by intensity,
    /// so a color (1, 0.9, 0.8) at intensity 1.2 becomes (1.2, 1.08, 0.96).
    /// </summary>
    private static void Write(EnvMan env, Light sun, Camera camera, Lighting light)
    {
        sun.transform.rotation = light.SunRotation;
        Vector3 forward = sun.transform.forward;
        if (camera != null)
            sun.transform.position = camera.transform.position - forward * 3000f;
        sun.intensity = light.SunIntensity;
        sun.color = light.SunColor;
        RenderSettings.fogColor = light.FogColor;
        RenderSettings.fogDensity = light.FogDensity;
        RenderSettings.ambientLight = light.Ambient;
        s_sunFogField.SetValue(env, light.SunFog);
        Shader.SetGlobalVector(s_skyboxSunDirId, light.SkySun);
        Shader.SetGlobalVector(s_sunDirId, -forward);
        Shader.SetGlobalColor(s_sunFogColorId, light.SunFog);
        Shader.SetGlobalColor(s_sunColorId, light.SunColor * light.SunIntensity);
        Shader.SetGlobalColor(s_ambientColorId, light.Ambient);
        Shader.SetGlobalFloat(s_auroraId, light.Aurora);
        if (light.HasClouds && env.m_clouds != null)
            env.m_clouds.material.SetFloat(s_opacityId, light.Clouds);
        if (s_shaftsColor != null && camera != null)
        {
            Component shafts = camera.GetComponent(s_shaftsType);
            if (shafts != null)
                s_shaftsColor.SetValue(shafts, light.SunColor);
        }
    }

    /// <summary>
    /// s_applied is cleared first, so a second call writes nothing; it writes s_real from the last
    /// frame over everything Write changed.
    /// </summary>
    private static void PutBack()
    {
        if (!s_applied) return;
        s_applied = false;
        if (s_env == null || s_sun == null) return;
        Write(s_env, s_sun, Utils.GetMainCamera(), s_real);
    }

    /// <summary>
    /// Exactly the values ReadsLightNotGivenBack lets the sneaking check read.
    /// </summary>
    private static void PutSneakingLight(Lighting light)
    {
        RenderSettings.ambientLight = light.Ambient;
        s_sun.intensity = light.SunIntensity;
        s_sun.color = light.SunColor;
        s_sun.transform.rotation = light.SunRotation;
    }

    /// <summary>
    /// s_swapped is reset on every check, and the swap happens only when this frame's light was
    /// written.
    /// </summary>
    internal static void BeforeLightLevel()
    {
        s_swapped = false;
        if (!s_applied || s_sun == null) return;
        try
        {
            PutSneakingLight(s_real);
            s_swapped = true;
        }
        catch (Exception e)
        {
            TuneupsPlugin.Log?.LogDebug(Key + ": " + e.Message);
        }
    }

    /// <summary>
    /// Runs as a finalizer, so s_shown goes back on screen even if the check threw.
    /// </summary>
    internal static void AfterLightLevel()
    {
        if (!s_swapped) return;
        s_swapped = false;
        try
        {
            if (s_sun != null)
                PutSneakingLight(s_shown);
        }
        catch (Exception e)
        {
            TuneupsPlugin.Log?.LogDebug(Key + ": " + e.Message);
        }
    }
}
