// Stands in for the game's class LiquidVolume: a tar pit's liquid over a grid of cells, each cell's floor found by a
// ray down onto the ground, the liquid's level kept in the pit's network data once saved.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public class LiquidVolume : MonoBehaviour
{
    public LiquidType m_liquidType = LiquidType.Tar;

    // The grid: m_width cells of m_scale metres each way, centred on the pit.
    public int m_width = 10;
    public float m_scale = 1f;
    public float m_maxDepth = 10f;
    public LayerMask m_groundLayer = LayerMask.GetMask("terrain", "static_solid");

    // The liquid's surface over the pit's y before any is saved.
    public float m_initialLevel = 1f;

    private const string LevelKey = "LiquidLevel";

    private ZNetView m_nview;
    private Mesh m_mesh;
    private bool m_haveHeights;

    // Each grid point's floor and the liquid's depth over it, from the pit's y; a ray that finds no floor gives -m_maxDepth.
    private List<float> m_heights = new List<float>();
    private List<float> m_depths = new List<float>();

    // The grid's corner the rays start from, m_maxDepth above the pit.
    private Vector3 m_maxVertex;
    private float m_level;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_mesh = new Mesh { name = "LiquidVolume" };
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetString(LevelKey).Length > 0) Load();
        else m_level = m_initialLevel;
        UpdateHeights();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Load()
    {
        float.TryParse(m_nview.GetZDO().GetString(LevelKey), NumberStyles.Float, CultureInfo.InvariantCulture, out m_level);
    }

    private void Update() => UpdateHeights();

    // The floor under each grid point, the depth of liquid over it, and the surface mesh on top.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHeights()
    {
        Vector3 pos = transform.position;
        float half = m_width / 2 * m_scale;
        m_maxVertex = pos + new Vector3(-half, m_maxDepth, -half);
        m_heights.Clear();
        m_depths.Clear();
        Vector3[] surface = new Vector3[(m_width + 1) * (m_width + 1)];
        for (int z = 0; z <= m_width; z++)
            for (int x = 0; x <= m_width; x++)
            {
                Vector3 from = m_maxVertex + new Vector3(x * m_scale, 0f, z * m_scale);
                float floor = Physics.Raycast(from, Vector3.down, out RaycastHit hit, m_maxDepth * 2f, m_groundLayer, QueryTriggerInteraction.Ignore)
                    ? hit.point.y - pos.y : -m_maxDepth;
                float depth = m_level > floor ? m_level - floor : 0f;
                m_heights.Add(floor);
                m_depths.Add(depth);
                surface[m_heights.Count - 1] = new Vector3(from.x - pos.x, floor + depth, from.z - pos.z);
            }
        m_mesh.vertices = surface;
        m_haveHeights = true;
    }
}
