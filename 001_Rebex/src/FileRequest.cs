/// <summary>
/// A path that a file operation works on: the path as the client sees it (VirtualPath) and the path
/// within the user's file system (FullPath).
/// </summary>
internal class FileRequest
{
	internal readonly string VirtualPath;
	internal readonly string FullPath;

	internal FileRequest(string virtualPath, string fullPath)
	{
		this.VirtualPath = virtualPath;
		this.FullPath = fullPath;
	}
}
