// Stand-in for the game's Heightmap: the ground of one 64 m zone, a grid of heights 1 m apart taken
// from the world generator and the zone's terrain edits (TerrainComp), with the biome flags. A Poke
// rebuilds the heights now, or on the next update when delayed.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        BlackForest = 2,
        Swamp = 4,
        Mountain = 8,
        Plains = 16,
        Mistlands = 32,
        AshLands = 64,
        DeepNorth = 128,
        Ocean = 256
    }

    internal const int Width = 64;
    internal const int Row = Width + 1;
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public GameObject m_terrainCompilerPrefab;
    [NonSerialized] internal float[] m_baseHeights;
    [NonSerialized] internal float[] m_heights;
    [NonSerialized] internal float m_lowest, m_highest;

    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Find(map => map.Distance(point) == 0f);

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
        => heightmaps.AddRange(s_heightmaps.FindAll(map => map.Distance(point) <= radius));

    public static bool HaveQueuedRebuild(Vector3 point, float radius)
        => HeightmapBuilder.instance.m_queue.Exists(map => map && map.Distance(point) <= radius);

    // Horizontal distance from the point to this zone's square.
    internal float Distance(Vector3 point)
    {
        Vector3 center = transform.position;
        float dx = Mathf.Max(0f, Mathf.Abs(point.x - center.x) - Width / 2f);
        float dz = Mathf.Max(0f, Mathf.Abs(point.z - center.z) - Width / 2f);
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public bool GetWorldHeight(Vector3 point, out float height)
    {
        height = 0f;
        if (Distance(point) > 0f) return false;
        height = HeightAt(point.x, point.z);
        return true;
    }

    // The height between the grid points around (x, z), clamped to this zone.
    internal float HeightAt(float x, float z)
    {
        Vector3 corner = transform.position - new Vector3(Width / 2f, 0f, Width / 2f);
        float fx = Mathf.Clamp(x - corner.x, 0f, Width), fz = Mathf.Clamp(z - corner.z, 0f, Width);
        int ix = Mathf.Min((int)fx, Width - 1), iz = Mathf.Min((int)fz, Width - 1);
        float tx = fx - ix, tz = fz - iz;
        float near = Mathf.Lerp(m_heights[iz * Row + ix], m_heights[iz * Row + ix + 1], tx);
        float far = Mathf.Lerp(m_heights[(iz + 1) * Row + ix], m_heights[(iz + 1) * Row + ix + 1], tx);
        return Mathf.Lerp(near, far, tz);
    }

    public bool IsLava(Vector3 point, float lavaValue = 0.6f)
    {
        WorldGenerator.instance.GetHeight(point.x, point.z, out Color mask);
        return mask.a > lavaValue;
    }

    public void Poke(int priority, bool delayed)
    {
        if (!delayed) Rebuild();
        else if (!HeightmapBuilder.instance.m_queue.Contains(this)) HeightmapBuilder.instance.m_queue.Add(this);
    }

    internal void Rebuild()
    {
        HeightmapBuilder.instance.m_queue.Remove(this);
        if (m_baseHeights == null) m_baseHeights = HeightmapBuilder.instance.Build(transform.position);
        TerrainComp terrain = TerrainComp.FindTerrainCompiler(transform.position);
        m_heights = terrain ? terrain.Apply(m_baseHeights) : (float[])m_baseHeights.Clone();
        m_lowest = m_heights.Min();
        m_highest = m_heights.Max();
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp terrain = TerrainComp.FindTerrainCompiler(transform.position);
        if (terrain) return terrain;
        return Instantiate(m_terrainCompilerPrefab, transform.position, Quaternion.identity).GetComponent<TerrainComp>();
    }
}

// Stand-in for the terrain's collision mesh: a collider (on the zone's object, layer "terrain") whose
// ray and capsule tests run against its Heightmap's heights.
public class HeightmapCollider : Collider
{
    public override Bounds bounds
    {
        get
        {
            Heightmap map = GetComponent<Heightmap>();
            Vector3 center = map.transform.position;
            Bounds box = new Bounds();
            box.SetMinMax(new Vector3(center.x - Heightmap.Width / 2f, map.m_lowest, center.z - Heightmap.Width / 2f), new Vector3(center.x + Heightmap.Width / 2f, map.m_highest, center.z + Heightmap.Width / 2f));
            return box;
        }
    }

    // Marches the part of the ray inside the zone's box in 0.25 m steps until it passes from above the
    // ground to below it, then narrows the crossing down.
    public override bool RayTest(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
    {
        hit = default;
        Heightmap map = GetComponent<Heightmap>();
        Bounds box = bounds;
        box.extents += Vector3.up;
        float near = 0f, far = maxDistance;
        for (int axis = 0; axis < 3; axis++)
        {
            if (Math.Abs(direction[axis]) < 1e-8f)
            {
                if (origin[axis] < box.min[axis] || origin[axis] > box.max[axis]) return false;
                continue;
            }
            float t1 = (box.min[axis] - origin[axis]) / direction[axis], t2 = (box.max[axis] - origin[axis]) / direction[axis];
            near = Math.Max(near, Math.Min(t1, t2));
            far = Math.Min(far, Math.Max(t1, t2));
        }
        if (near > far) return false;
        bool wasAbove = false;
        for (float t = near; ; t = Math.Min(t + 0.25f, far))
        {
            Vector3 p = origin + direction * t;
            bool above = p.y > map.HeightAt(p.x, p.z);
            if (!above && wasAbove)
            {
                float low = t - 0.25f, high = t;
                for (int i = 0; i < 16; i++)
                {
                    float mid = (low + high) / 2f;
                    Vector3 m = origin + direction * mid;
                    if (m.y > map.HeightAt(m.x, m.z)) low = mid;
                    else high = mid;
                }
                Vector3 point = origin + direction * high;
                float dx = map.HeightAt(point.x + 0.5f, point.z) - map.HeightAt(point.x - 0.5f, point.z);
                float dz = map.HeightAt(point.x, point.z + 0.5f) - map.HeightAt(point.x, point.z - 0.5f);
                hit = new RaycastHit { point = new Vector3(point.x, map.HeightAt(point.x, point.z), point.z), normal = new Vector3(-dx, 1f, -dz).normalized, distance = high, collider = this };
                return true;
            }
            wasAbove = above;
            if (t >= far) return false;
        }
    }

    // The capsule touches the ground when a point of its axis, 0.5 m apart, is less than the radius
    // above the ground, or its side dips below the ground a radius away.
    public override bool CapsuleTest(Vector3 a, Vector3 b, float radius)
    {
        Heightmap map = GetComponent<Heightmap>();
        int steps = Mathf.CeilToInt(Vector3.Distance(a, b) / 0.5f);
        for (int i = 0; i <= steps; i++)
        {
            Vector3 p = Vector3.Lerp(a, b, steps == 0 ? 0f : (float)i / steps);
            if (map.Distance(p) > radius) continue;
            if (p.y - radius < map.HeightAt(p.x, p.z) && map.Distance(p) == 0f) return true;
            if (p.y < map.HeightAt(p.x + radius, p.z) || p.y < map.HeightAt(p.x - radius, p.z) || p.y < map.HeightAt(p.x, p.z + radius) || p.y < map.HeightAt(p.x, p.z - radius)) return true;
        }
        return false;
    }
}
