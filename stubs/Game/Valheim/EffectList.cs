// Stand-in for Valheim's EffectList: prefabs spawned together at a point (death effects, etc.).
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

    /// <summary>
    /// Spawns the enabled prefabs at the given pose, without Valheim's attach, scale and variant
    /// options.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot)
    {
        List<GameObject> created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect.m_enabled && effect.m_prefab)
                created.Add(UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot));
        }
        return created.ToArray();
    }
}
