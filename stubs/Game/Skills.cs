// Stands in for the game's class Skills: a player's skills, each with a level (0-100) that the XP it is given raises,
// a level needing one more XP than the one before; each new level is told to the player (Player.OnSkillLevelup).
using System.Collections.Generic;

public class Skills
{
    // The skills by number (none of the game's own is needed here); a mod's skill is a number of its own cast to this type.
    public enum SkillType
    {
    }

    private readonly Player m_player;
    private readonly Dictionary<SkillType, float> m_level = new Dictionary<SkillType, float>();
    private readonly Dictionary<SkillType, float> m_accumulator = new Dictionary<SkillType, float>();

    public Skills(Player player) => m_player = player;

    public float GetSkillLevel(SkillType skillType) => m_level.TryGetValue(skillType, out float level) ? level : 0f;

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        float level = GetSkillLevel(skillType);
        if (factor <= 0f || level >= 100f) return;
        m_accumulator.TryGetValue(skillType, out float xp);
        xp += factor;
        float before = level;
        while (level < 100f && xp >= level + 1f)
        {
            xp -= level + 1f;
            level++;
        }
        m_level[skillType] = level;
        m_accumulator[skillType] = level >= 100f ? 0f : xp;
        if (level > before) m_player.OnSkillLevelup(skillType, level);
    }
}
