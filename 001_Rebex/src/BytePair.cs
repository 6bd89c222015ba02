/*
 * Immutable holder pairing two byte arrays with an integer tag; Empty has null arrays and tag
 * zero.
 */
#nullable enable

internal struct BytePair
{
    public readonly byte[] First;
    public readonly byte[] Second;
    public readonly int Tag;

    public BytePair(byte[] first, byte[] second, int tag)
    {
        First = first;
        Second = second;
        Tag = tag;
    }

    public static readonly BytePair Empty = new BytePair(null!, null!, 0);
}
