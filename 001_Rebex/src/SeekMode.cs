using System;

/// <summary>
/// Explicit values keep each member's integer fixed if members are reordered.
/// </summary>
internal enum SeekMode : int
{
	Begin = 0,
	Current = 1,
	End = 2,
}
