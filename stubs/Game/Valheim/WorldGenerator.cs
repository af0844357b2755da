// Stand-in for the game's WorldGenerator: a plain world. Biomes lie in rings around the centre
// (Meadows, BlackForest, Swamp, Plains, Mountain, then Mistlands), with AshLands everywhere south of
// z -6500 and DeepNorth everywhere north of z 6500; the ground rolls gently between 32 and 48 m, above
// the water at 30 m, with lava spots in the AshLands.
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float x, float z)
    {
        if (z < -6500f) return Heightmap.Biome.AshLands;
        if (z > 6500f) return Heightmap.Biome.DeepNorth;
        float distance = Mathf.Sqrt(x * x + z * z);
        return distance < 1800f ? Heightmap.Biome.Meadows
            : distance < 3200f ? Heightmap.Biome.BlackForest
            : distance < 4200f ? Heightmap.Biome.Swamp
            : distance < 5600f ? Heightmap.Biome.Plains
            : distance < 6400f ? Heightmap.Biome.Mountain
            : Heightmap.Biome.Mistlands;
    }

    // The mask's alpha is the lava amount (0 outside the AshLands).
    public float GetHeight(float x, float z, out Color mask)
    {
        float lava = GetBiome(x, z) == Heightmap.Biome.AshLands ? Mathf.Clamp01((Mathf.Sin(x / 53f) * Mathf.Sin(z / 47f) - 0.6f) * 5f) : 0f;
        mask = new Color(0f, 0f, 0f, lava);
        return 40f + 6f * Mathf.Sin(x / 97f) * Mathf.Cos(z / 113f) + 2f * Mathf.Sin((x + z) / 41f);
    }
}
