public enum ArchiveAction : int
{
	jix = 1,
	jiy = 2,
	Auto = 0,
	None = Auto,
	Update = Auto,
	Rewrite = jix,
	Shrink = jix,
	Always = jix,
	Close = jiy,
}
