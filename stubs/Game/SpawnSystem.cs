// Stands in for the game's class SpawnSystem: the world's own spawns, made round the players of a zone.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    public float m_spawnDistance = 64f;

    // Whether the last spawn pass found a player to spawn round.
    public bool m_playerNear;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSpawning()
    {
        m_playerNear = Player.IsPlayerInRange(transform.position, m_spawnDistance);
    }
}
