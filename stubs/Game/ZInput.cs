// Stands in for the game's class ZInput: the game's input layer (mouse buttons, pointer position, wheel). The host
// or a test sets what is pressed.
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZInput
{
    public static bool[] m_mouseButtons = new bool[3];
    public static float m_scrollWheel;

    public static Vector2 pointerPosition { get; set; }

    public static bool GetMouseButton(int button) => button >= 0 && button < m_mouseButtons.Length && m_mouseButtons[button];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel()
    {
        return m_scrollWheel;
    }
}
