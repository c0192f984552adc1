// Stands in for the game's class HoverText: a fixed text an object shows when you look at it.
using UnityEngine;

public class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = "";

    public string GetHoverName() => Localization.instance.Localize(m_text);
}
