// Stands in for the game's class Tameable: the component that lets a creature be tamed.
using UnityEngine;

public class Tameable : MonoBehaviour
{
}
