using System;

/// <summary>
/// How the content of a file node is opened.
/// </summary>
[Flags]
internal enum AccessOptions
{
    Read = 1,
    Write = 2,
    ReadWrite = Read | Write,
}
