using System;

/// <summary>
/// File system operations an action asks to be authorized for.
/// </summary>
[Flags]
public enum FileSystemOperation
{
	Read = 1,
	Write = 2,
	Create = 4,
	List = 8,
	Delete = 16,
}
