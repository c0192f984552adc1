// Stands in for the game's class TerrainOp: a change to the ground (digging, raising), made when a tool hits it.
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
    // Set while the game builds things that must not change the ground.
    public static bool m_forceDisableTerrainOps;
}
