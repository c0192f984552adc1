// Stands in for the game's class MonsterAI: a creature's mind (its target, sleeping, and the food it eats).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public bool m_sleeping;
    public float m_wakeupRange = 5f;
    private Character m_targetCreature;

    public Character GetTargetCreature() => m_targetCreature;

    // A sleeping creature wakes when a player comes near.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSleep(float dt)
    {
        if (m_sleeping && Player.IsPlayerInRange(transform.position, m_wakeupRange)) m_sleeping = false;
    }
}
