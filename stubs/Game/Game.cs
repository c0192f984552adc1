// Stands in for the game's class Game: the running world session (its player prefab and world level).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    // The world's difficulty level, given to items made in it.
    public static int m_worldLevel;

    public GameObject m_playerPrefab;

    // Set when the session starts; the player's first spawn of it is still to come.
    public bool m_firstSpawn;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        m_firstSpawn = true;
    }
}
