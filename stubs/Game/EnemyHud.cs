// Stands in for the game's class EnemyHud: the health bars over creatures near the local player, each with its name
// and the one or two stars of a level 2 or 3 creature.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    // Public as in the publicized game assembly mods build against (BetterUI's enemy HUD reads it).
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public RectTransform m_level2;
        public RectTransform m_level3;
        public TMP_Text m_name;
    }

    // The bar each creature gets a copy of: children "Name" (a text), "level_2" and "level_3".
    public GameObject m_baseHud;
    public float m_maxShowDistance = 30f;

    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player != null)
            foreach (Character c in Character.GetAllCharacters())
                if (c != player && !c.IsDead() && Vector3.Distance(c.transform.position, player.transform.position) <= m_maxShowDistance)
                    ShowHud(c, false);
        UpdateHuds(player, null, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowHud(Character c, bool isMount)
    {
        if (m_huds.ContainsKey(c)) return;
        GameObject gui = m_baseHud != null ? Instantiate(m_baseHud, transform) : new GameObject("EnemyHud", typeof(RectTransform));
        gui.SetActive(true);
        Transform name = gui.transform.Find("Name");
        HudData hud = new HudData
        {
            m_character = c,
            m_gui = gui,
            m_level2 = gui.transform.Find("level_2") as RectTransform,
            m_level3 = gui.transform.Find("level_3") as RectTransform,
            m_name = name != null ? name.GetComponent<TMP_Text>() : null
        };
        if (hud.m_name != null) hud.m_name.text = Localization.instance.Localize(c.m_name);
        m_huds.Add(c, hud);
    }

    // Bars of creatures gone, dead or out of sight go; the others show their creature's name and stars.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHuds(Player player, Sadle sadle, float dt)
    {
        List<Character> gone = new List<Character>();
        foreach (KeyValuePair<Character, HudData> entry in m_huds)
        {
            HudData hud = entry.Value;
            Character c = hud.m_character;
            if (c == null || c.IsDead() || player == null
                || Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance)
            {
                gone.Add(entry.Key);
                if (hud.m_gui != null) Destroy(hud.m_gui);
                continue;
            }
            // A shown bar gets its creature's plain name written again each frame; a hidden one is left as it is.
            if (hud.m_name != null && hud.m_gui != null && hud.m_gui.activeSelf) hud.m_name.text = Localization.instance.Localize(c.m_name);
            int level = c.GetLevel();
            if (hud.m_level2 != null) hud.m_level2.gameObject.SetActive(level == 2);
            if (hud.m_level3 != null) hud.m_level3.gameObject.SetActive(level == 3);
        }
        foreach (Character c in gone) m_huds.Remove(c);
    }
}
