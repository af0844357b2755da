// Stand-in for Valheim's CharacterDrop: when its character dies, each drop is rolled against its
// chance and spawns between m_amountMin and m_amountMax item drops at the body.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    private bool m_dropsEnabled = true;

    public void SetDropsEnabled(bool enabled) => m_dropsEnabled = enabled;

    public void OnDeath()
    {
        if (!m_dropsEnabled) return;
        foreach (Drop drop in m_drops)
        {
            if (!drop.m_prefab || UnityEngine.Random.value > drop.m_chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            // One item drop per unit, spread a little around the body.
            for (int i = 0; i < amount; i++)
            {
                Vector3 offset = new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), 0.75f, UnityEngine.Random.Range(-0.5f, 0.5f));
                Instantiate(drop.m_prefab, transform.position + offset, Quaternion.identity);
            }
        }
    }
}
