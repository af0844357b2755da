// Stand-in for the game's TerrainComp (the terrain compiler): the edited heights of one zone's ground,
// kept in its ZDO so they stay with the world. Level and smooth operations change them, and the
// zone's Heightmap builds its heights from them.
using System.Collections.Generic;
using UnityEngine;

public class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    private static readonly int s_dataKey = "TCData".GetStableHashCode();
    private readonly Dictionary<int, float> m_modified = new Dictionary<int, float>();
    private ZNetView m_nview;
    private Heightmap m_hmap;

    private void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        byte[] data = m_nview.IsValid() ? m_nview.GetZDO().GetByteArray(s_dataKey) : null;
        if (data != null)
        {
            ZPackage pkg = new ZPackage(data);
            for (int count = pkg.ReadInt(); count > 0; count--)
            {
                int index = pkg.ReadInt();
                m_modified[index] = pkg.ReadSingle();
            }
        }
        m_hmap = Heightmap.FindHeightmap(transform.position);
        if (m_hmap) m_hmap.Poke(0, true);
    }

    private void OnDestroy() => s_instances.Remove(this);

    // The compiler of the zone holding the point.
    public static TerrainComp FindTerrainCompiler(Vector3 point)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        return s_instances.Find(terrain =>
        {
            Vector2s own = ZoneSystem.GetZone(terrain.transform.position);
            return own.x == zone.x && own.y == zone.y;
        });
    }

    internal float[] Apply(float[] baseHeights)
    {
        float[] heights = (float[])baseHeights.Clone();
        foreach (KeyValuePair<int, float> pair in m_modified) heights[pair.Key] = pair.Value;
        return heights;
    }

    // Level sets the ground within its radius to the operation's height; smooth pulls it toward that
    // height, fully at the centre and fading out to the radius (by the smooth power). The caller passes
    // a zero second vector.
    private void DoOperation(Vector3 pos, Vector3 size, TerrainOp.Settings modifier)
    {
        if (!m_hmap) m_hmap = Heightmap.FindHeightmap(transform.position);
        float[] heights = Apply(m_hmap.m_baseHeights);
        Vector3 corner = m_hmap.transform.position - new Vector3(Heightmap.Width / 2f, 0f, Heightmap.Width / 2f);
        for (int z = 0; z < Heightmap.Row; z++)
        {
            for (int x = 0; x < Heightmap.Row; x++)
            {
                float dx = corner.x + x - pos.x, dz = corner.z + z - pos.z;
                float distance = modifier.m_square ? Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) : Mathf.Sqrt(dx * dx + dz * dz);
                int index = z * Heightmap.Row + x;
                float height = heights[index];
                if (modifier.m_level && distance <= modifier.m_levelRadius) height = pos.y;
                if (modifier.m_smooth && distance <= modifier.m_smoothRadius) height = Mathf.Lerp(height, pos.y, 1f - (float)System.Math.Pow(distance / modifier.m_smoothRadius, modifier.m_smoothPower));
                if (height != heights[index]) m_modified[index] = height;
            }
        }
        ZPackage pkg = new ZPackage();
        pkg.Write(m_modified.Count);
        foreach (KeyValuePair<int, float> pair in m_modified)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
        m_nview.GetZDO().Set(s_dataKey, pkg.GetArray());
        m_hmap.Poke(0, true);
    }
}
