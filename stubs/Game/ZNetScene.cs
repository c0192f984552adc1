// Stands in for the game's class ZNetScene: the networked prefabs by name and hash, and the loaded objects by their
// data (ZDO).
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() => instance = this;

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
