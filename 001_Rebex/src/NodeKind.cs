using System;

/// <summary>
/// Kind of a node of the virtual file system, and as a set of flags the kinds of children to list.
/// </summary>
[Flags]
internal enum NodeKind
{
    None = 0,
    File = 2,
    Directory = 4,
    Link = 8,
    All = -1,
}
