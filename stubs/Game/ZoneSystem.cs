// Stands in for the game's class ZoneSystem: the world's 64 m zones, their sector numbers and the ground height.
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;

    // Zones run from -c_WorldZones to c_WorldZones - 1 each way; outside that, the sector is 0, as for a zone off the map.
    public const int c_WorldZones = 160;

    public static ZoneSystem instance;

    // The ground's height everywhere (the stand-in world is flat).
    public float m_groundHeight;

    public struct SectorIndex
    {
        public uint Sector;
    }

    private void Awake() => instance = this;

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s((int)System.Math.Floor((point.x + c_ZoneSize / 2f) / c_ZoneSize),
            (int)System.Math.Floor((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public static SectorIndex SectorToIndex(int x, int y)
    {
        int side = c_WorldZones * 2;
        x += c_WorldZones;
        y += c_WorldZones;
        bool inside = x >= 0 && y >= 0 && x < side && y < side;
        return new SectorIndex { Sector = inside ? (uint)(y * side + x) : 0U };
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = m_groundHeight;
        return true;
    }

    public float GetGroundHeight(Vector3 p) => m_groundHeight;
}
