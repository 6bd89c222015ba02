using System;

/// <summary>
/// Marks which values of an ItemInfo were given.
/// </summary>
[Flags]
internal enum ItemFields : int
{
	None = 0,
	Type = 1,
	Flags = 2,
	Name = 4,
	Length = 8,
	CreationTime = 16,
	LastWriteTime = 32,
	LastAccessTime = 64,
}
