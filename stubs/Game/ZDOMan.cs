// Stands in for the game's class ZDOMan: every networked object's data this game knows, by id and by zone sector.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;

    // This game's id on the network (the owner id of what it runs).
    public static long s_sessionID = 1L;

    private uint m_nextUid = 1U;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private List<ZDO>[] m_objectsBySector = new List<ZDO>[ZoneSystem.c_WorldZones * ZoneSystem.c_WorldZones * 4];
    private Dictionary<ZoneSystem.SectorIndex, List<ZDO>> m_portalObjects = new Dictionary<ZoneSystem.SectorIndex, List<ZDO>>();

    public ZDOMan() => instance = this;

    public static long GetSessionID() => s_sessionID;

    // A new object made by this game at position, filed under its zone's sector.
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position, prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        Vector2s zone = ZoneSystem.GetZone(position);
        uint sector = ZoneSystem.SectorToIndex(zone.x, zone.y).Sector;
        (m_objectsBySector[sector] ?? (m_objectsBySector[sector] = new List<ZDO>())).Add(zdo);
        return zdo;
    }

    // An object gone from the world: its data goes too.
    public void DestroyZDO(ZDO zdo)
    {
        if (!m_objectsByID.Remove(zdo.m_uid)) return;
        foreach (List<ZDO> sector in m_objectsBySector) sector?.Remove(zdo);
    }

    // Every object's data, for ZNetScene's loading.
    internal List<ZDO> GetAllZDOs() => new List<ZDO>(m_objectsByID.Values);

    // The objects of one prefab: the game looks a part of the world at a time until true; here it is done at once.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        foreach (ZDO zdo in m_objectsByID.Values) if (zdo.GetPrefab() == hash) zdos.Add(zdo);
        index = m_objectsBySector.Length;
        return true;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
}
