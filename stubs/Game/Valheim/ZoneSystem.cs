// Stand-in for the game's ZoneSystem: the world in 64 m zones. A zone loads (its Heightmap object with
// the terrain collider) when poked or within two zones of the player or the reference point, and
// unloads when none holds it; the first load generates it (vegetation outside clear areas). Also the
// world's global keys, its locations and the water level.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation
    {
        public string m_prefabName = "";
        public SoftReference<GameObject> m_prefab;
        public bool m_iconAlways;
        public bool m_unique;
        public float m_exteriorRadius;
    }

    public class LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    private const float ZoneSize = 64f;
    private const int ActiveArea = 2;
    private const float PokeSeconds = 10f;
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    // Stand-in only: the host's vegetation prefabs, a few of each placed in every newly generated zone.
    public List<GameObject> m_vegetation = new List<GameObject>();
    internal readonly HashSet<string> m_globalKeys = new HashSet<string>();
    internal readonly HashSet<(int x, int y)> m_generatedZones = new HashSet<(int x, int y)>();
    private readonly Dictionary<(int x, int y), Heightmap> m_zones = new Dictionary<(int x, int y), Heightmap>();
    private readonly Dictionary<(int x, int y), float> m_pokes = new Dictionary<(int x, int y), float>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static Vector2s GetZone(Vector3 point) => new Vector2s((int)System.Math.Floor((point.x + ZoneSize / 2f) / ZoneSize), (int)System.Math.Floor((point.z + ZoneSize / 2f) / ZoneSize));

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
    public bool IsZoneLoaded(Vector2s zone) => m_zones.ContainsKey((zone.x, zone.y));

    private bool IsZoneGenerated(Vector2s zone) => m_generatedZones.Contains((zone.x, zone.y));

    // Loads the zone now and keeps it loaded for a while.
    internal void PokeLocalZone(Vector2s zone)
    {
        m_pokes[(zone.x, zone.y)] = Time.time + PokeSeconds;
        if (!IsZoneLoaded(zone)) LoadZone((zone.x, zone.y));
    }

    // Vegetation is not placed inside a location's exterior radius.
    private bool InsideClearArea(Vector3 point)
        => m_locationInstances.Values.Any(location => new Vector2(point.x - location.m_position.x, point.z - location.m_position.z).magnitude < location.m_location.m_exteriorRadius);

    // The zones of the reference point and the player; zones within two of them are active.
    internal List<(int x, int y)> Centers()
    {
        List<(int x, int y)> centers = new List<(int x, int y)>();
        Vector2s reference = GetZone(ZNet.instance.m_referencePosition);
        centers.Add((reference.x, reference.y));
        if (!Player.m_localPlayer) return centers;
        Vector2s player = GetZone(Player.m_localPlayer.transform.position);
        centers.Add((player.x, player.y));
        return centers;
    }

    internal bool InActiveArea(Vector3 point, List<(int x, int y)> centers)
    {
        Vector2s zone = GetZone(point);
        return InActiveArea((zone.x, zone.y), centers);
    }

    private bool InActiveArea((int x, int y) zone, List<(int x, int y)> centers)
        => m_pokes.ContainsKey(zone) || centers.Exists(center => Mathf.Abs(center.x - zone.x) <= ActiveArea && Mathf.Abs(center.y - zone.y) <= ActiveArea);

    private void Update()
    {
        foreach ((int x, int y) zone in m_pokes.Where(poke => poke.Value < Time.time).Select(poke => poke.Key).ToList()) m_pokes.Remove(zone);
        List<(int x, int y)> centers = Centers();
        foreach ((int x, int y) zone in m_zones.Keys.Where(zone => !InActiveArea(zone, centers)).ToList())
        {
            Destroy(m_zones[zone].gameObject);
            m_zones.Remove(zone);
        }
        foreach ((int x, int y) center in centers)
            for (int x = center.x - ActiveArea; x <= center.x + ActiveArea; x++)
                for (int y = center.y - ActiveArea; y <= center.y + ActiveArea; y++)
                    if (!m_zones.ContainsKey((x, y))) LoadZone((x, y));
        HeightmapBuilder.instance.Update();
    }

    private void LoadZone((int x, int y) zone)
    {
        GameObject go = new GameObject("_Zone " + zone.x + "," + zone.y) { layer = LayerMask.NameToLayer("terrain") };
        go.transform.position = new Vector3(zone.x * ZoneSize, 0f, zone.y * ZoneSize);
        Heightmap map = go.AddComponent<Heightmap>();
        map.m_terrainCompilerPrefab = ZNetScene.instance.GetPrefab("_TerrainCompiler");
        map.Poke(0, false);
        go.AddComponent<HeightmapCollider>();
        m_zones.Add(zone, map);
        if (m_generatedZones.Add(zone)) Generate(zone, map);
    }

    // Places a few of each vegetation prefab at fixed random spots of the zone, as persistent ZDOs.
    private void Generate((int x, int y) zone, Heightmap map)
    {
        System.Random random = new System.Random(zone.x * 7919 + zone.y * 104729);
        foreach (GameObject prefab in m_vegetation)
        {
            for (int i = 0; i < 3; i++)
            {
                Vector3 point = map.transform.position + new Vector3((float)random.NextDouble() * ZoneSize - ZoneSize / 2f, 0f, (float)random.NextDouble() * ZoneSize - ZoneSize / 2f);
                float angle = (float)random.NextDouble() * 360f;
                if (InsideClearArea(point) || !map.GetWorldHeight(point, out point.y) || point.y < m_waterLevel) continue;
                ZDO zdo = ZDOMan.instance.CreateNewZDO(point, prefab.name.GetStableHashCode());
                zdo.Persistent = true;
                zdo.SetRotation(Quaternion.Euler(0f, angle, 0f));
            }
        }
    }
}
