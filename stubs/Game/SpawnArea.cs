// Stands in for the game's class SpawnArea: a spawner (e.g. a burial chamber's) that spawns only with a player near.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SpawnArea : MonoBehaviour
{
    public float m_triggerDistance = 256f;

    // Whether the last spawn check found a player near.
    public bool m_playerNear;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSpawn()
    {
        m_playerNear = Player.IsPlayerInRange(transform.position, m_triggerDistance);
    }
}
