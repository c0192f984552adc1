// Stands in for the game's class Fish: a fish that swims away from players who come near, and can lie on land as an item.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fish : MonoBehaviour
{
    // The water's surface height (the game's sea level); above it the fish is out of the water.
    public float m_waterLevel = 30f;
    public float m_avoidRange = 5f;
    public float m_speed = 3f;

    private void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    // Swims straight away from the nearest player within its range.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (IsOutOfWater()) return;
        Player nearest = null;
        float best = m_avoidRange;
        foreach (Player player in Player.GetAllPlayers())
        {
            float d = Vector3.Distance(player.transform.position, transform.position);
            if (d <= best) { best = d; nearest = player; }
        }
        if (nearest == null) return;
        Vector3 away = transform.position - nearest.transform.position;
        away.y = 0f;
        if (away.sqrMagnitude < 0.0001f) away = transform.forward;
        transform.position += away.normalized * m_speed * fixedDeltaTime;
    }

    public bool IsOutOfWater() => transform.position.y > m_waterLevel;
}
