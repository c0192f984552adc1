// Stands in for the game's class Piece: a building piece, with its snap points (children named "_snappoint") and
// whether it is offered for building.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public bool m_enabled = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetSnapPoints(List<Transform> points)
    {
        foreach (Transform child in transform)
        {
            if (child.name == "_snappoint") points.Add(child);
        }
    }
}
