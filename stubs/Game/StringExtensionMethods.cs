// Stands in for the game's class StringExtensionMethods: the stable string hash the game keys its saved values,
// prefabs and status effects by (the same on every run and machine).
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        // 32-bit FNV-1a over the UTF-16 code units.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}
