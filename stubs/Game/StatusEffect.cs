// Stands in for the game's class StatusEffect: an effect on a character (Rested, a trinket's bonus), with how long
// it lasts and how long it has run.
public class StatusEffect
{
    public string m_name = "";
    public int m_nameHash;
    public float m_ttl;
    private float m_time;

    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
}
