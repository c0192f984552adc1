// Stands in for the game's inventory grid slot (InventoryGrid's element): one slot's object and its stack-count text.
using TMPro;
using UnityEngine;

public class InventoryElement : MonoBehaviour
{
    public TMP_Text m_amount;
}
