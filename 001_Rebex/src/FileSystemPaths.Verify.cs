internal static partial class PathNormalizer
{
	/// <summary>
	/// NormalizeFull states: inside a segment, at its start, or after one or two leading dots.
	/// </summary>
	private enum PathParserState : int
	{
		Data = 0,
		SegmentStart = 1,
		AfterDot = 2,
		AfterDoubleDot = 3,
	}
}
