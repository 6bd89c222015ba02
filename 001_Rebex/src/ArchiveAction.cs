internal enum ArchiveAction : int
{
	jix = 1,
	jiy = 2,
}
