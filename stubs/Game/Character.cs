// Stands in for the game's class Character: a creature or player in the world (name, level, health, its collider and
// body, the water and tar it is in, its status effects), and the check that lifts it back up when it fell under the
// ground.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, IWaterInteractable
{
    // How fast the debug fly (and noclip) moves, shared by every character.
    public static int m_debugFlySpeed = 20;

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public bool m_boss;
    public int m_level = 1;

    // Tamed by a player.
    public bool m_tamed;

    // Full health.
    public float m_health = 100f;

    protected ZNetView m_nview;
    private CapsuleCollider m_collider;
    private Rigidbody m_body;
    private SEMan m_seman = new SEMan();
    private float m_currentHealth;

    // The height a fall is measured from, and the time since the feet last touched the ground.
    private float m_maxAirAltitude;
    private float m_lastGroundTouch;

    // How many waters (index 0) and tar pits (index 1) it is in now.
    private int[] m_liquids = new int[2];

    // A character carries a collider and a body, as the game's prefabs do.
    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_collider = GetComponent<CapsuleCollider>();
        if (m_collider == null) m_collider = gameObject.AddComponent<CapsuleCollider>();
        m_body = GetComponent<Rigidbody>();
        if (m_body == null) m_body = gameObject.AddComponent<Rigidbody>();
        m_currentHealth = m_health;
        m_maxAirAltitude = transform.position.y;
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void FixedUpdate() => UnderWorldCheck(Time.fixedDeltaTime);

    public static List<Character> GetAllCharacters() => s_characters;

    // Interiors (dungeons) lie high above the world.
    public static bool InInterior(Vector3 position) => position.y > 3000f;

    public virtual bool IsPlayer() => this is Player;

    public bool IsBoss() => m_boss;

    public bool IsTamed() => m_tamed;

    public int GetLevel() => m_level;

    public float GetHealth() => m_currentHealth;

    public float GetMaxHealth() => m_health;

    public void SetHealth(float health) => m_currentHealth = health < 0f ? 0f : health;

    public virtual bool IsDead() => m_currentHealth <= 0f;

    public bool InWater() => m_liquids[(int)LiquidType.Water] > 0;

    public SEMan GetSEMan() => m_seman;

    public BaseAI GetBaseAI() => GetComponent<BaseAI>();

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    // Fallen more than a metre under the ground: back up on it, at rest.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UnderWorldCheck(float dt)
    {
        if (IsDead() || ZoneSystem.instance == null) return;
        Vector3 pos = transform.position;
        if (!ZoneSystem.instance.GetGroundHeight(pos, out float ground) || pos.y >= ground - 1f) return;
        pos.y = ground + 0.5f;
        transform.position = pos;
        m_maxAirAltitude = pos.y;
        if (m_body != null) m_body.linearVelocity = Vector3.zero;
    }

    public Transform GetTransform() => transform;

    public int Decrement(LiquidType type) => --m_liquids[(int)type];
}
