public enum ArchiveAction : int
{
	jix = 1,
	jiy = 2,
	Auto = 0,
}
