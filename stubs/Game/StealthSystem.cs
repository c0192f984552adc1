// Stands in for the game's class StealthSystem: how lit a spot is, for sneaking (here the ambient light's brightness).
using System.Runtime.CompilerServices;
using UnityEngine;

public class StealthSystem : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetLightLevel(Vector3 refPoint)
    {
        Color ambient = RenderSettings.ambientLight;
        return (ambient.r + ambient.g + ambient.b) / 3f;
    }
}
