// Stand-in for the game's ZDOMan: every network object of the world by its id; creates new ones for
// this peer and destroys them.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    internal uint m_nextUid = 1;

    internal IEnumerable<ZDO> Objects => m_objectsByID.Values;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(ZNet.GetUID(), m_nextUid++), position);
        zdo.SetOwner(ZNet.GetUID());
        zdo.SetPrefab(prefabHash);
        m_objectsByID.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    // Only the owner may destroy a ZDO; ZNetScene then removes its instance.
    public void DestroyZDO(ZDO zdo)
    {
        if (!zdo.IsOwner()) return;
        zdo.m_destroyed = true;
        m_objectsByID.Remove(zdo.m_uid);
    }

    internal void Add(ZDO zdo) => m_objectsByID[zdo.m_uid] = zdo;
}
