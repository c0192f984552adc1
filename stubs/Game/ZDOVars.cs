// Stands in for the game's class ZDOVars: the hashes of the names the game saves values under.
public static class ZDOVars
{
    public static readonly int s_stack = "stack".GetStableHashCode();
}
