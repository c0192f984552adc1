// Stands in for the game's class Floating: what makes an object float at the surface of the water it is in (its
// settings, and the surface height the water tells it).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Floating : MonoBehaviour
{
    public float m_waterLevelOffset;
    public float m_forceDistance = 1f;
    public float m_force = 0.5f;
    public float m_balanceForceFraction = 0.02f;
    public float m_damping = 0.05f;
    public EffectList m_impactEffects = new EffectList();

    // The height of the surface of the liquid it is in, -10000 when in none.
    private float m_waterLevel = -10000f;

    // The water or tar it is in tells it its surface each frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        m_waterLevel = level;
    }
}
