// Stand-in for the game's HeightmapBuilder: computes a zone's ground heights from the world generator
// and holds the heightmaps waiting for a rebuild, which runs on the next update.
using System.Collections.Generic;
using UnityEngine;

public class HeightmapBuilder
{
    public static HeightmapBuilder instance;
    internal readonly List<Heightmap> m_queue = new List<Heightmap>();

    // The generated heights of the grid around a zone centre, row by row.
    internal float[] Build(Vector3 center)
    {
        float[] heights = new float[Heightmap.Row * Heightmap.Row];
        for (int z = 0; z < Heightmap.Row; z++)
            for (int x = 0; x < Heightmap.Row; x++)
                heights[z * Heightmap.Row + x] = WorldGenerator.instance.GetHeight(center.x - Heightmap.Width / 2f + x, center.z - Heightmap.Width / 2f + z, out _);
        return heights;
    }

    internal void Update()
    {
        foreach (Heightmap map in m_queue.ToArray())
            if (map) map.Rebuild();
        m_queue.Clear();
    }
}
