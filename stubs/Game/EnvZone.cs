// Stands in for the game's class EnvZone: an area with its own light and weather, on while the local player is in it.
using UnityEngine;

public class EnvZone : MonoBehaviour
{
    // The zone the local player is in now.
    private static EnvZone s_triggered;

    public string m_environment = "";

    private void OnTriggerExit(Collider collider)
    {
        if (s_triggered != this) return;
        Player player = collider.GetComponentInParent<Player>();
        if (player != null && player == Player.m_localPlayer) s_triggered = null;
    }
}
