/// <summary>
/// Computes a 32-bit FNV-1a hash of a string by XORing each UTF-16 char into the hash and then
/// multiplying with wraparound. Null gives 0, empty gives the offset basis, and "a" gives
/// 0xE40C292C.
/// </summary>
internal sealed class Fnv1aHasher
{
    private const uint FNV1aOffsetBasis = 2166136261;

    private const uint FNV1aPrime = 16777619;

    internal static uint ComputeHash(string value)
    {
        uint hash = 0;

        if (value == null)
        {
            return hash;
        }

        hash = FNV1aOffsetBasis;

        for (int index = 0; index < value.Length; index++)
        {
            hash = (value[index] ^ hash) * FNV1aPrime;
        }

        return hash;
    }
}
