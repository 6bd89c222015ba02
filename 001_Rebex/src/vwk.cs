/// <summary>
/// Joins received byte ranges.
/// </summary>
internal static class vwk
{
	/// <summary>The bytes of the first segment followed by those of the second, in one segment.</summary>
	public static Segment<T> vod<T>(Segment<T> first, Segment<T> second) => SegmentExtensions.Concat(first, second);
}
