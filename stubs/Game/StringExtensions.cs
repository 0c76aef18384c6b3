// Stand-in for the game's string extension GetStableHashCode: a hash of a string that is the same
// on every run and every machine (string.GetHashCode is randomised per process in .NET), used as
// the key of ZDO values, animation parameters and RPC names.
public static class StringExtensions
{
    // FNV-1a over the UTF-16 code units: plain, fast, and fixed by its definition.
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
