using System;

/// <summary>
/// The bits are those of System.IO.FileAttributes, so masked attributes cast into these flags.
/// </summary>
[Flags]
internal enum ItemFlags : int
{
	ReadOnly = 1,
	Hidden = 2,
	System = 4,
	Archive = 32,
	Sparse = 512,
	ReparsePoint = 1024,
	All = ReadOnly | Hidden | System | Archive | Sparse | ReparsePoint,
}
