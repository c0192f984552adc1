// Stands in for the game's class LevelEffects: a creature's looks for its level (stars); a dead creature's ragdoll
// carries one without a character.
using System.Runtime.CompilerServices;
using UnityEngine;

public class LevelEffects : MonoBehaviour
{
    private Character m_character;

    // The level whose looks are shown now.
    public int m_shownLevel;

    private void Start()
    {
        m_character = GetComponentInParent<Character>();
        if (m_character != null) SetupLevelVisualization(m_character.GetLevel());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLevelVisualization(int level)
    {
        m_shownLevel = level;
    }
}
