using System;

/// <summary>
/// Gives the file system that serves a provider's tree to the file server's sessions.
/// </summary>
internal interface FileSystemRootProvider
{
	IFileSystem FileSystem { get; }
}
