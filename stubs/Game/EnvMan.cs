// Stands in for the game's class EnvMan: the world's weather and time of day, which set the sun, fog, ambient light and
// the sky's shader values every frame.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    // The shader values the sky, water and clouds read.
    private static int s_sunDir = "_SunDir".GetStableHashCode();
    private static int s_skyboxSunDir = "_SkyboxSunDir".GetStableHashCode();
    private static int s_sunFogColor = "_SunFogColor".GetStableHashCode();
    private static int s_sunColor = "_SunColor".GetStableHashCode();
    private static int s_ambientColor = "_AmbientColor".GetStableHashCode();
    private static int s_auroraIntensity = "_AuroraIntensity".GetStableHashCode();
    private static int s_opacity = "_Opacity".GetStableHashCode();

    public Light m_dirLight;
    public MeshRenderer m_clouds;
    public List<EnvSetup> m_environments = new List<EnvSetup>();

    // The weather now (an m_environments name; the first one when none has it).
    public string m_currentEnv = "Clear";

    // How far the day is: 0 midnight, 0.25 morning, 0.5 noon, 0.75 evening.
    public float m_dayFraction = 0.5f;

    private Color m_sunFogColor = Color.white;

    private void Update()
    {
        EnvSetup env = m_environments.Find(e => e != null && e.m_name == m_currentEnv)
            ?? (m_environments.Count > 0 ? m_environments[0] : null);
        if (env == null) return;
        float day = (float)(Math.Sin((m_dayFraction - 0.25f) * 2.0 * Math.PI) + 1.0) / 2f;
        SetEnv(env, day, 1f - day, 0f, 0f, Time.deltaTime);
    }

    // The light of one weather, day and night mixed by their weights.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        float sum = dayInt + nightInt + morningInt + eveningInt;
        float day = sum > 0f ? (dayInt + morningInt + eveningInt) / sum : 1f;
        float intensity = Mix(env.m_lightIntensityNight, env.m_lightIntensityDay, day);
        Color sunColor = Mix(env.m_sunColorNight, env.m_sunColorDay, day);
        Color ambient = Mix(env.m_ambColorNight, env.m_ambColorDay, day);
        RenderSettings.fogColor = Mix(env.m_fogColorNight, env.m_fogColorDay, day);
        RenderSettings.fogDensity = Mix(env.m_fogDensityNight, env.m_fogDensityDay, day);
        RenderSettings.ambientLight = ambient;
        m_sunFogColor = Mix(env.m_fogColorSunNight, env.m_fogColorSunDay, day);
        Quaternion sun = Quaternion.Euler(m_dayFraction * 360f - 90f, 0f, env.m_sunAngle);
        if (m_dirLight != null)
        {
            m_dirLight.transform.rotation = sun;
            m_dirLight.intensity = intensity;
            m_dirLight.color = sunColor;
        }
        Vector3 forward = sun * Vector3.forward;
        Shader.SetGlobalVector(s_sunDir, -forward);
        Shader.SetGlobalVector(s_skyboxSunDir, -forward);
        Shader.SetGlobalColor(s_sunFogColor, m_sunFogColor);
        Shader.SetGlobalColor(s_sunColor, sunColor * intensity);
        Shader.SetGlobalColor(s_ambientColor, ambient);
        Shader.SetGlobalFloat(s_auroraIntensity, Mix(env.m_auroraIntensityNight, env.m_auroraIntensityDay, day));
        if (m_clouds != null)
            m_clouds.material.SetFloat(s_opacity, Mix(env.m_cloudOpacityNight, env.m_cloudOpacityDay, day));
    }

    private static float Mix(float night, float day, float k) => night + (day - night) * k;

    private static Color Mix(Color night, Color day, float k) =>
        new Color(Mix(night.r, day.r, k), Mix(night.g, day.g, k), Mix(night.b, day.b, k), Mix(night.a, day.a, k));
}
