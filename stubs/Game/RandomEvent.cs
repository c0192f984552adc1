// Stands in for the game's class RandomEvent: a raid or other world event, centred where it runs.
using UnityEngine;

public class RandomEvent
{
    public Vector3 m_pos;
}
