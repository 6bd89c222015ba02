public enum ArchiveMode : int
{
	frj = 0,
	frk = 1,
	frl = 2,
	frm = 3,
	Recursive = frj,
	NonRecursive = frk,
	Shallow = frk,
	MatchFilesShallow = frk,
	ContentsOnly = frm,
}
