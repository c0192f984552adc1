// Stands in for the game's class Ship: a boat, counting the players on board (and the local player's ships).
using System.Collections.Generic;
using UnityEngine;

public class Ship : MonoBehaviour
{
    private static List<Ship> s_currentShips = new List<Ship>();

    private readonly List<Player> m_players = new List<Player>();

    private void OnTriggerExit(Collider collider)
    {
        Player player = collider.GetComponentInParent<Player>();
        if (player == null || !m_players.Remove(player)) return;
        player.InNumShipVolumes--;
        if (player == Player.m_localPlayer) s_currentShips.Remove(this);
    }
}
