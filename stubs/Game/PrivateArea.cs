// Stands in for the game's class PrivateArea: a ward. Inside an enabled ward the local player isn't on, access is
// refused.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public bool m_enabled = true;
    public bool m_localPlayerPermitted;

    private void Awake() => m_allAreas.Add(this);

    private void OnDestroy() => m_allAreas.Remove(this);

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in m_allAreas)
        {
            if (area == null || !area.m_enabled || area.m_localPlayerPermitted) continue;
            if (Utils.DistanceXZ(area.transform.position, point) < area.m_radius + radius) return false;
        }
        return true;
    }
}
