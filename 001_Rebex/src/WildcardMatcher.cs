/// <summary>
/// Checks of the wildcards (* and ?) in a path given to the archive: they may stand in its last
/// segment only.
/// </summary>
internal static class WildcardMatcher
{
	private static readonly char[] wildcards = { '*', '?' };

	/// <summary>
	/// Whether a segment before the last one holds a wildcard.
	/// </summary>
	public static bool HasWildcardBeforeLastSegment(string path, char[] separators)
	{
		int index = path.TrimEnd(separators).LastIndexOfAny(separators);
		return index > 0 && path.IndexOfAny(wildcards, 0, index) >= 0;
	}

	/// <summary>
	/// Whether the last segment holds a wildcard.
	/// </summary>
	public static bool HasWildcardInLastSegment(string path, char[] separators)
	{
		string trimmed = path.TrimEnd(separators);
		int index = trimmed.LastIndexOfAny(separators);
		return trimmed.IndexOfAny(wildcards, index + 1) >= 0;
	}
}
