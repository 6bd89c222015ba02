/// <summary>
/// Computes the 32-bit FNV-1a hash of a string, one UTF-16 char per xor-and-multiply step; null
/// returns 0, and an empty string returns the start value.
/// </summary>
internal sealed class Fnv1aHash2
{
    internal static uint Compute(string value)
    {
        uint hash = 0;
        if (value != null)
        {
            hash = 2166136261u;
            for (int i = 0; i < value.Length; i++)
                hash = (value[i] ^ hash) * 16777619u;
        }
        return hash;
    }
}
