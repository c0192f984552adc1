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

    // The game's buttons by name, on the keys they have by default: Use is E, AltPlace (the alternative) Shift.
    public static bool GetButtonDown(string name) => Input.GetKeyDown(Key(name));

    public static bool GetButton(string name) => Input.GetKey(Key(name));

    private static KeyCode Key(string name) => name == "Use" ? KeyCode.E : name == "AltPlace" ? KeyCode.LeftShift : KeyCode.None;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel()
    {
        return m_scrollWheel;
    }
}
