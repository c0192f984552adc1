// Stands in for the game's class EnvSetup: one kind of weather (Clear, Rain, ...) with its day and night light.
using System;
using UnityEngine;

[Serializable]
public class EnvSetup
{
    public string m_name = "";

    // The sun's height over the day, in degrees from the horizon at noon.
    public float m_sunAngle = 60f;

    public float m_lightIntensityDay = 1.2f;
    public float m_lightIntensityNight;
    public Color m_sunColorDay = Color.white;
    public Color m_sunColorNight = Color.white;
    public Color m_fogColorDay = Color.white;
    public Color m_fogColorNight = Color.white;
    public float m_fogDensityDay = 0.001f;
    public float m_fogDensityNight = 0.001f;
    public Color m_ambColorDay = Color.white;
    public Color m_ambColorNight = Color.white;
    public Color m_fogColorSunDay = Color.white;
    public Color m_fogColorSunNight = Color.white;
    public float m_auroraIntensityDay;
    public float m_auroraIntensityNight;
    public float m_cloudOpacityDay = 1f;
    public float m_cloudOpacityNight = 1f;
}
