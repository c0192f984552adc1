// Stands in for the game's class CraftingStation: a workbench or forge (an upgrader upgrades items in its own way).
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";

    public bool m_upgrader;
}
