// Stands in for the game's class Pickable: something growing or lying about to pick (berries, mushrooms, stones).
using UnityEngine;

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public string m_overrideName = "";
}
