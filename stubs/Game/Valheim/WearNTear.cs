// Stand-in for Valheim's WearNTear: a building piece's health, kept in its ZDO. A hit goes
// Damage -> RPC_Damage on the owner; at 0 the piece is removed.
using UnityEngine;

public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public void Damage(HitData hit)
    {
        if (m_nview.IsValid()) RPC_Damage(ZNet.GetUID(), hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, m_health);
        if (health <= 0f) return;
        health -= hit.GetTotalDamage();
        zdo.Set(ZDOVars.s_health, health);
        if (health <= 0f) ZNetScene.instance.Destroy(gameObject);
    }
}
