// Stand-in for Jotunn's PrefabManager: the event raised once the game's own prefabs exist, copies
// of prefabs for a mod (kept under an inactive root, so they never wake), and prefab lookup in the
// mod's copies, ZNetScene and ObjectDB.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private GameObject m_root;

        // Stand-in only: the host raises the event once its prefabs are registered.
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            if (!m_root)
            {
                m_root = new GameObject("JotunnPrefabs");
                m_root.SetActive(false);
            }
            GameObject copy = UnityEngine.Object.Instantiate(GetPrefab(baseName), m_root.transform);
            copy.name = name;
            m_prefabs[name] = copy;
            return copy;
        }

        public GameObject GetPrefab(string name)
        {
            if (m_prefabs.TryGetValue(name, out GameObject prefab) && prefab) return prefab;
            prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab) return prefab;
            return ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        }
    }
}
