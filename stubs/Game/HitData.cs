// Stands in for the game's class HitData: here only its damage amounts by type.
public class HitData
{
    public struct DamageTypes
    {
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;

        public float GetTotalDamage() => GetTotalPhysicalDamage() + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }
}
