// Stands in for the game's class ZNet: this game's network session (host or client, the player list and the local
// character's id).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public bool m_isServer = true;
    public bool m_isDedicated;

    // Everyone in the session, this game's player included.
    public List<PlayerInfo> m_players = new List<PlayerInfo>();

    // The local player's character.
    private ZDOID m_characterID = ZDOID.None;

    // When the host's answer to joining last came.
    public float m_peerInfoAt = -1f;

    private void Awake() => instance = this;

    public bool IsServer() => m_isServer;

    public bool IsDedicated() => m_isDedicated;

    public void SetCharacterID(ZDOID id) => m_characterID = id;

    // Where this game's player is, or the origin without one.
    public Vector3 GetReferencePosition() =>
        Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;

    public List<PlayerInfo> GetPlayerList() => m_players;

    // The other players who share their position.
    public void GetOtherPublicPlayers(List<PlayerInfo> playerList)
    {
        foreach (PlayerInfo p in m_players)
        {
            if (p.m_publicPosition && p.m_characterID != m_characterID) playerList.Add(p);
        }
    }

    // The saved data of every player's character that this game knows.
    public List<ZDO> GetAllCharacterZDOS()
    {
        List<ZDO> zdos = new List<ZDO>();
        foreach (PlayerInfo p in m_players)
        {
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(p.m_characterID) : null;
            if (zdo != null) zdos.Add(zdo);
        }
        return zdos;
    }

    // The host's answer when this game joins.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        m_peerInfoAt = Time.time;
    }
}
