// Stand-in for Valheim's Piece: a buildable object with its name, hammer category, cost and
// crafting station; its creator is kept in its ZDO.
using System;
using UnityEngine;

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public string m_category = "";
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_canBeRemoved = true;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void SetCreator(long playerID) => m_nview.GetZDO().Set("creator", playerID);

    public long GetCreator() => m_nview.GetZDO().GetLong("creator", 0L);
}
