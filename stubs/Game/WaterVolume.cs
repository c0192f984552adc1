// Stands in for the game's class WaterVolume: a body of water, counting who is in it.
using System.Collections.Generic;
using UnityEngine;

public class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances = new List<WaterVolume>();

    private readonly List<IWaterInteractable> m_inWater = new List<IWaterInteractable>();

    private void Awake() => Instances.Add(this);

    private void OnDestroy() => Instances.Remove(this);

    private void OnTriggerExit(Collider collider)
    {
        IWaterInteractable it = collider.GetComponentInParent<Character>();
        if (it != null && m_inWater.Remove(it)) it.Decrement(LiquidType.Water);
    }
}
