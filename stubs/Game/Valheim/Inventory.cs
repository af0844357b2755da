// Stand-in for Valheim's Inventory: item stacks placed on a grid of slots. AddItem tops up stacks
// of the same kind (found by FindFreeStackItem) and puts the rest into the first empty slot; the
// whole grid is saved to and loaded from a ZPackage, items found again by their prefab in ObjectDB.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    public Action m_onChanged;

    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);

    // True when the whole stack found room; a stack that only partly fits keeps the rest.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int before = item.m_stack;
        while (item.m_stack > 0)
        {
            ItemDrop.ItemData stack = FindFreeStackItem(item.m_shared.m_name, item.m_quality);
            if (stack == null) break;
            int moved = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            item.m_stack -= moved;
        }
        bool placed = item.m_stack == 0;
        Vector2i slot = FindEmptySlot();
        if (!placed && slot.x >= 0)
        {
            item.m_gridPos = slot;
            m_inventory.Add(item);
            placed = true;
        }
        if (placed || item.m_stack != before) Changed(false, false);
        return placed;
    }

    // Into the given slot: an empty one takes the stack, a stack of the same kind takes what fits.
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        ItemDrop.ItemData other = GetItemAt(pos.x, pos.y);
        if (other == null)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
            Changed(false, false);
            return true;
        }
        if (other.m_shared.m_name != item.m_shared.m_name || other.m_quality != item.m_quality) return false;
        int moved = Math.Min(item.m_stack, other.m_shared.m_maxStackSize - other.m_stack);
        other.m_stack += moved;
        item.m_stack -= moved;
        Changed(false, false);
        return item.m_stack == 0;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(false, false);
        return true;
    }

    // The first stack of that kind and quality with room left.
    public ItemDrop.ItemData FindFreeStackItem(string name, int quality)
        => m_inventory.Find(item => item.m_shared.m_name == name && item.m_quality == quality && item.m_stack < item.m_shared.m_maxStackSize);

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    // Replaces the contents; an item whose prefab ObjectDB no longer knows is left out.
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            ItemDrop.ItemData item = prefab ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemDrop.ItemData();
            item.m_dropPrefab = prefab;
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_customData.Clear();
            for (int data = pkg.ReadInt(); data > 0; data--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            if (prefab) m_inventory.Add(item);
        }
        Changed(false, false);
    }

    // The two flags the mod passes (false, false) change nothing here.
    private void Changed(bool a, bool b) => m_onChanged?.Invoke();
}
