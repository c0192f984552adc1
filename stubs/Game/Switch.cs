// Stands in for the game's class Switch: something to press (e.g. an oven's food hatch) that hands the press to
// whoever set its callback.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Switch : MonoBehaviour
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);

    public Callback m_onUse;
    public string m_hoverText = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_onUse == null) return false;
        return m_onUse(this, character, null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return m_hoverText;
    }
}
