// Stands in for the game's class WorldGenerator: which biome each place of the world is in. Here a zone's biome is
// what has been set for it, Meadows otherwise.
using System.Collections.Generic;
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;

    public Dictionary<Vector2i, Heightmap.Biome> m_zoneBiomes = new Dictionary<Vector2i, Heightmap.Biome>();

    public WorldGenerator() => instance = this;

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        return m_zoneBiomes.TryGetValue(new Vector2i(zone.x, zone.y), out Heightmap.Biome biome) ? biome : Heightmap.Biome.Meadows;
    }
}
