// Stands in for the game's class BaseAI: a creature's mind, here who it takes for an enemy or a friend and finding
// the player to hunt.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 50f;

    protected Character m_character;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        s_instances.Add(this);
    }

    protected virtual void OnDestroy() => s_instances.Remove(this);

    public static List<BaseAI> GetAllInstances() => s_instances;

    // Creatures and players are each other's enemies; a character is never its own.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        return a.IsPlayer() != b.IsPlayer();
    }

    // A friend (not an enemy, not itself) within range, to heal or shield.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveFriendInRange(List<Character> characters, float range)
    {
        foreach (Character c in characters)
            if (IsFriendNear(c, range)) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveHurtFriendInRange(List<Character> characters, float range)
    {
        foreach (Character c in characters)
            if (IsFriendNear(c, range) && c.GetHealth() < c.GetMaxHealth()) return true;
        return false;
    }

    private bool IsFriendNear(Character c, float range) =>
        c != null && c != m_character && !c.IsDead() && !IsEnemy(m_character, c)
        && Vector3.Distance(c.transform.position, transform.position) <= range;

    // The nearest living player in view that is its enemy.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Character FindEnemy()
    {
        Character found = null;
        float best = m_viewRange;
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null || player.IsDead() || !IsEnemy(m_character, player)) continue;
            float d = Vector3.Distance(player.transform.position, transform.position);
            if (d <= best) { best = d; found = player; }
        }
        return found;
    }
}
