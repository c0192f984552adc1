// Stands in for the game's class ObjectDB: the game's item prefabs, recipes and status effects, found by name.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
        {
            if (item != null && Utils.GetPrefabName(item) == name) return item;
        }
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se.m_nameHash == nameHash);
}
