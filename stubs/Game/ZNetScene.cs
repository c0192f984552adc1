// Stands in for the game's class ZNetScene: the networked prefabs by name and hash, and the loaded objects by their
// data (ZDO).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    // The world loading; mods patch it to set up their own parts (Valharvest makes its trough's list).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    // Each frame, as the game does: saved objects within two zones of the player that aren't loaded are made again
    // from their prefab, with their data.
    private void Update()
    {
        if (ZDOMan.instance == null) return;
        Vector2s here = ZoneSystem.GetZone(ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero);
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
        {
            Vector2s zone = ZoneSystem.GetZone(zdo.GetPosition());
            if (m_instances.ContainsKey(zdo) || System.Math.Abs(zone.x - here.x) > 2 || System.Math.Abs(zone.y - here.y) > 2) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null) continue;
            ZNetView.m_initZDO = zdo;
            try { Instantiate(prefab, zdo.GetPosition(), Quaternion.identity); }
            finally { ZNetView.m_initZDO = null; }
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        // Prefabs added to the list since the last look are filed by their name's hash first.
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
        return m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;
    }

    public GameObject FindInstance(ZDO zdo) =>
        zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;

    public void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    public void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);
}
