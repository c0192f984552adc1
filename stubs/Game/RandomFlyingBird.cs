// Stands in for the game's class RandomFlyingBird: a bird that flies off when a player comes near where it lands.
using System.Runtime.CompilerServices;
using UnityEngine;

public class RandomFlyingBird : MonoBehaviour
{
    public float m_dangerRange = 8f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool DangerNearby(Vector3 p)
    {
        return Player.IsPlayerInRange(p, m_dangerRange);
    }
}
