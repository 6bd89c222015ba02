/// <summary>
/// A path that a file operation works on: the path as the client sees it (teq) and the path
/// within the user's file system (ter).
/// </summary>
internal class FileRequest
{
	internal readonly string teq;
	internal readonly string ter;

	internal FileRequest(string virtualPath, string fullPath)
	{
		this.teq = virtualPath;
		this.ter = fullPath;
	}
}
