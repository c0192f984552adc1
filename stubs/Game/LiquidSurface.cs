// Stands in for the game's class LiquidSurface: the surface of a tar pit, counting who is in it.
using System.Collections.Generic;
using UnityEngine;

public class LiquidSurface : MonoBehaviour
{
    public LiquidType m_liquidType = LiquidType.Tar;

    private readonly List<IWaterInteractable> m_inWater = new List<IWaterInteractable>();

    private void OnTriggerExit(Collider collider)
    {
        for (int i = m_inWater.Count - 1; i >= 0; i--)
        {
            Transform t = m_inWater[i].GetTransform();
            if (t == null || (collider.transform != t && !collider.transform.IsChildOf(t))) continue;
            m_inWater[i].Decrement(m_liquidType);
            m_inWater.RemoveAt(i);
        }
    }
}
