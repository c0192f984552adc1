// Stands in for the game's class UIInputHandler: the component that takes clicks on a piece of the game's UI.
using UnityEngine;

public class UIInputHandler : MonoBehaviour
{
}
