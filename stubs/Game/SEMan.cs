// Stands in for the game's class SEMan: the status effects a character has. A new effect is a copy of the one
// ObjectDB holds under that name.
using System.Collections.Generic;

public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();

    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.m_nameHash == nameHash);

    // The effect the character now has, or null when the game knows no effect of that name.
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se != null && !resetTime) return se;
        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (template == null) return null;
        if (se != null) m_statusEffects.Remove(se);
        se = template.Clone();
        m_statusEffects.Add(se);
        return se;
    }
}
