// Stand-in for Valheim's Door: its ZDO state (0 closed, 1 open) drives its Animator's "state"
// and the m_openEnable object. Use toggles it (respecting wards); a door with a key opens only
// for a holder of the key, which it may consume.
using System.Linq;
using UnityEngine;

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    public ItemDrop m_keyItem;
    public bool m_consumeKey = true;
    public bool m_canNotBeClosed;
    public bool m_checkGuardStone = true;
    public GameObject m_openEnable;

    private ZNetView m_nview;
    private Animator m_animator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>();
    }

    private void Update()
    {
        if (!m_nview.IsValid()) return;
        int state = m_nview.GetZDO().GetInt(ZDOVars.s_state, 0);
        if (m_animator) m_animator.SetInteger("state", state);
        if (m_openEnable) m_openEnable.SetActive(state != 0);
    }

    public string GetHoverName() => m_name;

    public string GetHoverText()
    {
        bool open = m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) != 0;
        return Localization.instance.Localize(m_name + "\n[<color=yellow>$KEY_Use</color>] " + (open ? "Close" : "Open"));
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_nview.IsValid()) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)) return false;
        // The ZDO is written here directly, while Valheim's Door sends the use to the owner by
        // RPC.
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetInt(ZDOVars.s_state, 0) != 0)
        {
            if (m_canNotBeClosed) return false;
            zdo.Set(ZDOVars.s_state, 0);
            return true;
        }
        if (!m_keyItem)
        {
            // This always opens to state 1. Valheim's Door sets 1 or -1 by the side the user
            // stands on, so it swings away from them.
            zdo.Set(ZDOVars.s_state, 1);
            return true;
        }
        ItemDrop.ItemData key = character.GetInventory().GetAllItems().FirstOrDefault(IsKey);
        if (key != null) return OpenWithKey(character, key);
        if (character is Player player) player.Message(MessageHud.MessageType.Center, m_name + ": requires " + m_keyItem.m_itemData.m_shared.m_name);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_keyItem || !IsKey(item) || !m_nview.IsValid() || m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) != 0) return false;
        return OpenWithKey(user, item);
    }

    private bool IsKey(ItemDrop.ItemData item) => item.m_shared.m_name == m_keyItem.m_itemData.m_shared.m_name;

    private bool OpenWithKey(Humanoid user, ItemDrop.ItemData key)
    {
        if (m_consumeKey)
        {
            key.m_stack--;
            if (key.m_stack <= 0) user.GetInventory().RemoveItem(key);
        }
        m_nview.GetZDO().Set(ZDOVars.s_state, 1);
        return true;
    }
}
