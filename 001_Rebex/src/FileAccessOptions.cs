using System;

/// <summary>
/// The values are those of System.IO.FileAccess, so the two cast into each other.
/// </summary>
[Flags]
internal enum FileAccessOptions : int
{
	Read = 1,
	Write = 2,
	ReadWrite = 3,
}
