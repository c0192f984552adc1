// Stands in for the game's class EffectList: effect prefabs (sounds, particles) made at a place together.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Makes each enabled effect at the place; the objects made.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}
