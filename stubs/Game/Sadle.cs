// Stands in for the game's class Sadle: the saddle on a tamed mount, with the mount and whether someone rides it.
using UnityEngine;

public class Sadle : MonoBehaviour
{
    public Character m_character;
    public Player m_rider;

    public Character GetCharacter() => m_character;

    public bool HaveValidUser() => m_rider != null;
}
