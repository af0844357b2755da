// Stand-in for Valheim's ObjectDB: the item prefabs of the game, found by name or name hash.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Stand-in only: the host and ItemManager register an item prefab (kept inactive); its items
    // drop as this prefab.
    public void AddItem(GameObject prefab)
    {
        prefab.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = prefab;
        m_items.Add(prefab);
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash) => m_items.Find(item => item && item.name.GetStableHashCode() == hash);
}
