// Stand-in for Valheim's ItemDrop: an item lying in the world. Its ItemData (stack, durability,
// quality, custom data, slot) shares the SharedData of its kind; the drop keeps its item in its
// ZDO (Save, and Load when it is made from its ZDO) and is picked up into a character's inventory.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Shield,
            Helmet,
            Chest,
            Legs,
            Trophy,
            Tool,
            Misc
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public bool m_teleportable = true;
            public bool m_questItem;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            // The pieces a building tool offers (the Hammer's PieceTable).
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        [NonSerialized] public GameObject m_dropPrefab;

        // A copy of the stack; the SharedData stays shared, the custom data is copied.
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetMaxDurability()
            => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
    }

    public ItemData m_itemData = new ItemData();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // An instance is named "<prefab>(Clone)"; its item drops as that prefab.
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(clone < 0 ? name : name.Substring(0, clone)) : null;
        if (prefab) m_itemData.m_dropPrefab = prefab;
        if (m_nview && m_nview.IsValid()) Load();
    }

    // Writes the item into the drop's ZDO.
    private void Save()
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("stack", m_itemData.m_stack);
        zdo.Set("durability", m_itemData.m_durability);
        zdo.Set("quality", m_itemData.m_quality);
        zdo.Set("dataCount", m_itemData.m_customData.Count);
        int index = 0;
        foreach (KeyValuePair<string, string> pair in m_itemData.m_customData)
        {
            zdo.Set("data_" + index, pair.Key);
            zdo.Set("data__" + index, pair.Value);
            index++;
        }
    }

    // Reads the item back from the ZDO; values the ZDO does not hold yet keep the prefab's.
    private void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt("stack", m_itemData.m_stack);
        m_itemData.m_durability = zdo.GetFloat("durability", m_itemData.m_durability);
        m_itemData.m_quality = zdo.GetInt("quality", m_itemData.m_quality);
        int count = zdo.GetInt("dataCount", -1);
        if (count < 0) return;
        m_itemData.m_customData.Clear();
        for (int i = 0; i < count; i++)
            m_itemData.m_customData[zdo.GetString("data_" + i)] = zdo.GetString("data__" + i);
    }

    public bool CanPickup() => m_nview && m_nview.IsValid();

    // Moves the item into the character's inventory; what does not fit stays on the ground.
    public void Pickup(Humanoid character)
    {
        if (!CanPickup()) return;
        Load();
        if (!character.GetInventory().AddItem(m_itemData))
        {
            Save();
            return;
        }
        m_nview.ClaimOwnership();
        m_nview.Destroy();
    }

    // Merges drops of the same kind lying within 4 m into this stack, up to its maximum.
    public void AutoStackItems()
    {
        if (!CanPickup()) return;
        int max = m_itemData.m_shared.m_maxStackSize;
        foreach (ItemDrop other in FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            if (m_itemData.m_stack >= max) break;
            if (other == this || other.m_itemData.m_shared.m_name != m_itemData.m_shared.m_name ||
                other.m_itemData.m_quality != m_itemData.m_quality || !other.CanPickup() ||
                Vector3.Distance(other.transform.position, transform.position) > 4f) continue;
            int moved = Mathf.Min(other.m_itemData.m_stack, max - m_itemData.m_stack);
            m_itemData.m_stack += moved;
            other.m_itemData.m_stack -= moved;
            if (other.m_itemData.m_stack > 0)
            {
                other.Save();
                continue;
            }
            other.m_nview.ClaimOwnership();
            other.m_nview.Destroy();
        }
        Save();
    }
}
