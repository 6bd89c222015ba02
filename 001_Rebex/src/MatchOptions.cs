/// <summary>
/// How Folder matches a path against its patterns; Default compares segment by segment, with * and ?
/// inside a segment.
/// </summary>
internal enum MatchOptions : int
{
	Default = 0,
}
