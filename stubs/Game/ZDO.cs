// Stands in for the game's class ZDO: a networked object's saved data (position, prefab, owner and typed values
// keyed by the stable hash of their names).
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;
    public Vector3 m_position;
    public bool Persistent = true;
    private int m_prefab;
    private long m_owner;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(ZDOID uid, Vector3 position, int prefab)
    {
        m_uid = uid;
        m_position = position;
        m_prefab = prefab;
    }

    public bool IsValid() => !m_uid.IsNone();

    public Vector3 GetPosition() => m_position;

    public int GetPrefab() => m_prefab;

    public long GetOwner() => m_owner;

    public void SetOwner(long uid) => m_owner = uid;

    public bool HasOwner() => m_owner != 0L;

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public int GetInt(int hash, int defaultValue = 0) =>
        m_values.TryGetValue(hash, out object v) && v is int i ? i : defaultValue;

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);

    public string GetString(string name, string defaultValue = "") =>
        m_values.TryGetValue(name.GetStableHashCode(), out object v) && v is string s ? s : defaultValue;

    public void Set(int hash, int value) => m_values[hash] = value;

    public void Set(string name, int value) => m_values[name.GetStableHashCode()] = value;

    /// <summary>
    /// The game keeps ints and strings apart, so one name can hold both; here a Set of one type
    /// replaces the other, whose Get then returns its default.
    /// </summary>
    public void Set(string name, string value) => m_values[name.GetStableHashCode()] = value;
}
