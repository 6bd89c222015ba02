public enum ArchiveAction : int
{
	Auto = 0,
	/// <summary>
	/// These share values: None and Update equal Auto, and Shrink and Always equal Rewrite.
	/// </summary>
	None = Auto,
	Update = Auto,
	Rewrite = 1,
	Shrink = Rewrite,
	Always = Rewrite,
	Close = 2,
}
