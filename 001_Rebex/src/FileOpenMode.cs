using System;

/// <summary>
/// The values are those of System.IO.FileMode, so the two cast into each other.
/// </summary>
internal enum FileOpenMode : int
{
	CreateNew = 1,
	Create = 2,
	Open = 3,
	OpenOrCreate = 4,
	Truncate = 5,
	Append = 6,
}
