using System;

/// <summary>
/// A path of a file server request: teq is the path the client sees, ter the same item's path in
/// the session's file system.
/// </summary>
internal class FileRequest
{
	private readonly string virtualPath;
	private readonly string fullPath;

	public FileRequest(string virtualPath, string fullPath)
	{
		this.virtualPath = virtualPath;
		this.fullPath = fullPath;
	}

	public string teq => virtualPath;

	public string ter => fullPath;

	public override string ToString() => virtualPath;
}
