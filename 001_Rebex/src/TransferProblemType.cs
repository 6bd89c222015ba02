/// <summary>
/// Kinds of problem the transfer engine reports; the values are those of ArchiveProblemType, which
/// the archive's errors take them as.
/// </summary>
internal enum TransferProblemType : int
{
	FileExists = 1,
	CannotFindFile = 7,
	NotFileOrDirectory = 13,
	UnsupportedFeature = 15,
}
