using System;

/// <summary>
/// A provider of a virtual file system tree. Its paths are written as the provider's name (yvn),
/// a colon, then the path inside the tree: "name:/dir/file".
/// </summary>
internal interface IVfsProvider
{
	string yvn { get; }
}
