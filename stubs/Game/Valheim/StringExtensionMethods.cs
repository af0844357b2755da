// Stand-in for the game's string hash: GetStableHashCode, a 32-bit hash of a string that is the same
// on every run and every peer (FNV-1a over the characters).
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return (int)hash;
        }
    }
}
