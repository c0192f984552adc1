// Stands in for the game's class EggHatch: an egg that hatches into its creature once a player is near.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EggHatch : MonoBehaviour
{
    public GameObject m_spawnPrefab;
    public float m_triggerDistance = 5f;

    // Called every few seconds by the game.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckSpawn()
    {
        if (m_spawnPrefab == null) return;
        foreach (Player player in Player.GetAllPlayers())
        {
            if (Vector3.Distance(player.transform.position, transform.position) > m_triggerDistance) continue;
            Object.Instantiate(m_spawnPrefab, transform.position, transform.rotation);
            Object.Destroy(gameObject);
            return;
        }
    }
}
