// Stand-in for the game's ZNetScene: the networked prefabs by name and hash, and one live instance for
// every ZDO in the loaded area, created from its prefab and removed when the ZDO is destroyed or leaves
// the area. Owner-less ZDOs in the area are claimed by this peer. Instances and ZDOs keep each other's
// position: the owner's instance moves its ZDO, a ZDO moved by code moves its instance.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Stand-in only: the host registers a prefab (kept inactive) under its name.
    public void AddPrefab(GameObject prefab)
    {
        m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (FindInstance(zdo) == view) m_instances.Remove(zdo);
    }

    // The zones around the point are loaded and their ground is built.
    public bool IsAreaReady(Vector3 point)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        for (int x = zone.x - 1; x <= zone.x + 1; x++)
            for (int y = zone.y - 1; y <= zone.y + 1; y++)
                if (!ZoneSystem.instance.IsZoneLoaded(new Vector2s(x, y))) return false;
        return !Heightmap.HaveQueuedRebuild(point, 64f);
    }

    // Destroys a networked object with its ZDO (when this peer owns it).
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    private GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab) return null;
        ZNetView.m_initZDO = zdo;
        GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
        return go;
    }

    private void Update()
    {
        ZoneSystem zones = ZoneSystem.instance;
        List<(int x, int y)> centers = zones.Centers();
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances.ToArray())
        {
            ZDO zdo = pair.Key;
            ZNetView view = pair.Value;
            Transform t = view.transform;
            if (zdo.IsOwner() && zdo.GetPosition() == view.m_syncedPosition)
            {
                zdo.SetPosition(t.position);
                zdo.SetRotation(t.rotation);
            }
            else
            {
                t.position = zdo.GetPosition();
                t.rotation = zdo.GetRotation();
            }
            view.m_syncedPosition = zdo.GetPosition();
            if (!zdo.IsValid() || !zones.InActiveArea(zdo.GetPosition(), centers))
            {
                m_instances.Remove(zdo);
                Object.Destroy(view.gameObject);
            }
        }
        foreach (ZDO zdo in ZDOMan.instance.Objects.ToArray())
        {
            if (m_instances.ContainsKey(zdo) || !zones.InActiveArea(zdo.GetPosition(), centers)) continue;
            if (zdo.GetOwner() == 0) zdo.SetOwner(ZNet.GetUID());
            CreateObject(zdo);
        }
    }
}
