// Stands in for the game's class RandEventSystem: where random events may start (the players' spots) and who is in
// an event's area.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RandEventSystem : MonoBehaviour
{
    public struct PlayerEventData
    {
        public Vector3 position;
    }

    private static List<PlayerEventData> s_playerEventDatas = new List<PlayerEventData>();
    public static bool s_randomEventNeedsRefresh = true;

    public float m_randomEventRange = 96f;

    public static void SetRandomEventsNeedsRefresh() => s_randomEventNeedsRefresh = true;

    // The hosting player's spot first, then every other player's character.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RefreshPlayerEventData()
    {
        s_playerEventDatas.Clear();
        s_randomEventNeedsRefresh = false;
        Player me = Player.m_localPlayer;
        if (me != null) s_playerEventDatas.Add(new PlayerEventData { position = me.transform.position });
        if (ZNet.instance == null) return;
        foreach (ZDO zdo in ZNet.instance.GetAllCharacterZDOS())
        {
            if (me == null || zdo.m_uid != me.GetZDOID()) s_playerEventDatas.Add(new PlayerEventData { position = zdo.GetPosition() });
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAnyPlayerInEventArea(RandomEvent re)
    {
        if (ZNet.instance == null) return false;
        foreach (ZDO zdo in ZNet.instance.GetAllCharacterZDOS())
        {
            if (IsInsideRandomEventArea(re, zdo.GetPosition())) return true;
        }
        return false;
    }

    public bool IsInsideRandomEventArea(RandomEvent re, Vector3 position) =>
        Utils.DistanceXZ(position, re.m_pos) < m_randomEventRange;
}
