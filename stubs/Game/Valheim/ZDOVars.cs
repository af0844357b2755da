// Stand-in for the game's ZDOVars: the hashes of the ZDO value names that several parts of the game
// share.
public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
}
