// Stands in for the game's class Heightmap: one square tile of the world's ground (flat here, at the tile's height),
// with its collider; and the biomes.
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    // The tile is m_width cells of m_scale metres each way, centred on the object.
    public int m_width = 32;
    public float m_scale = 2f;

    // A far-away tile drawn coarsely, without a collider.
    public bool IsDistantLod { get; set; }

    private MeshCollider m_collider;

    private void Awake()
    {
        m_collider = GetComponent<MeshCollider>();
        s_heightmaps.Add(this);
    }

    private void OnDestroy() => s_heightmaps.Remove(this);

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;

    // The tile a point lies over, or null.
    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap hm in s_heightmaps)
        {
            if (hm == null || hm.IsDistantLod) continue;
            float half = hm.m_width * hm.m_scale / 2f;
            Vector3 at = hm.transform.position;
            if (point.x >= at.x - half && point.x <= at.x + half && point.z >= at.z - half && point.z <= at.z + half) return hm;
        }
        return null;
    }

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        Heightmap hm = FindHeightmap(worldPos);
        height = hm != null ? hm.transform.position.y : 0f;
        return hm != null;
    }
}
