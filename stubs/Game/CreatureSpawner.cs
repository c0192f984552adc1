// Stands in for the game's class CreatureSpawner: a spot that makes its creature once a player comes near.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public float m_triggerDistance = 60f;

    // The creature it made (one at a time).
    public GameObject m_spawned;

    // Called every few seconds by the game.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpawner()
    {
        if (m_creaturePrefab == null || m_spawned != null) return;
        foreach (Player player in Player.GetAllPlayers())
        {
            if (Vector3.Distance(player.transform.position, transform.position) > m_triggerDistance) continue;
            m_spawned = Object.Instantiate(m_creaturePrefab, transform.position, transform.rotation);
            return;
        }
    }
}
