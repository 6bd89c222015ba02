/// <summary>
/// Helpers that build new segments from existing ones.
/// </summary>
internal static class SegmentExtensions
{
    /// <summary>
    /// An empty view at the start of the segment's array, so the array can be filled again.
    /// </summary>
    public static Segment<T> ToEmpty<T>(Segment<T> segment) => new Segment<T>(segment.Array, segment.Offset, 0);

    /// <summary>
    /// A new array holding the elements of first followed by those of second.
    /// </summary>
    public static Segment<T> Concat<T>(Segment<T> first, Segment<T> second)
    {
        var result = new T[first.Count + second.Count];
        first.CopyTo(new Segment<T>(result, 0, first.Count));
        second.CopyTo(new Segment<T>(result, first.Count, second.Count));
        return new Segment<T>(result);
    }
}
