using System;

/// <summary>
/// What a file server action does to the item it names; an action may do several at once, such
/// as Write | Create when a file is overwritten or made.
/// </summary>
[Flags]
public enum FileSystemOperation : long
{
	Read = 1L,
	Write = 2L,
	Create = 4L,
	List = 8L,
	Delete = 16L,
}
