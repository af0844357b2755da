// Stand-in for the game's ZNetView: ties a GameObject to its ZDO. An instantiated networked object
// gets a new ZDO owned by this peer, unless ZNetScene creates it for an existing ZDO (m_initZDO).
// Prefabs stay under an inactive root, so they never wake and get no ZDO.
using System;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public static ZDO m_initZDO;
    public bool m_persistent;
    public ZDO.ObjectType m_type;
    public bool m_distant;
    private ZDO m_zdo;
    internal Vector3 m_syncedPosition;

    private void Awake()
    {
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else if (ZDOMan.instance != null)
        {
            string name = gameObject.name;
            int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, (clone < 0 ? name : name.Substring(0, clone)).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
        }
        if (m_zdo == null) return;
        m_syncedPosition = m_zdo.GetPosition();
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZNet.GetUID());
    }

    // Destroys the object and its ZDO.
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}
