public enum ArchiveMode : int
{
	frl = 2,
	frm = 3,
	Recursive = 0,
	NonRecursive = 1,
	/// <summary>
	/// Shallow and MatchFilesShallow equal NonRecursive, and ContentsOnly equals frm, which is 3.
	/// </summary>
	Shallow = NonRecursive,
	MatchFilesShallow = NonRecursive,
	ContentsOnly = frm,
}
