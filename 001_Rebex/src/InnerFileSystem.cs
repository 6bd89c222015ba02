using System;

/// <summary>
/// Serves the client's paths from a root directory of another file system. Each path is first
/// normalized in the client's form, where ".." stops at "/", and only then joined onto the root,
/// so no path reaches above the root.
/// </summary>
internal class InnerFileSystem
{
	private readonly string rootPath;
	private readonly IFileSystem fileSystem;
	private readonly IItemEnumerator2 innerSettings;
	private readonly IItemEnumerator2 clientSettings;

	public InnerFileSystem(string rootPath, IFileSystem fileSystem)
	{
		if (rootPath == null) throw new ArgumentNullException(nameof(rootPath));
		if (fileSystem == null) throw new ArgumentNullException(nameof(fileSystem));

		this.fileSystem = fileSystem;
		this.innerSettings = fileSystem.GetPathSettings();
		this.rootPath = rootPath.TrimEnd(innerSettings.DirectorySeparator, innerSettings.AltDirectorySeparator);
		// Clients always see '/'-separated paths, whatever the store uses.
		this.clientSettings = new IItemEnumerator2('/', '/', '/', innerSettings.SupportsFlush, innerSettings.IgnoreCase, innerSettings.GetInvalidChars());
	}

	/// <summary>
	/// Returns the client's normalized path with the store's path of the same item.
	/// </summary>
	public FileRequest Map(string path)
	{
		string virtualPath = Normalize(path);
		return new FileRequest(virtualPath, ToInnerPath(virtualPath));
	}

	public EntryEnumerator Open(string path, string searchPattern)
		=> fileSystem.EnumerateItems(GetPath(path), searchPattern);

	public FileHandle Open(string path, FileOpenMode mode, FileAccessOptions access)
		=> fileSystem.OpenFile(GetPath(path), mode, access);

	public void CreateDirectory(string path) => fileSystem.CreateDirectory(GetPath(path));

	public void DeleteDirectory(string path)
	{
		// The root itself stays.
		if (Normalize(path) == "/") throw new FileSystemException2(FileSystemErrorCode.AccessDenied);
		fileSystem.DeleteDirectory(GetPath(path));
	}

	public void DeleteFile(string path) => fileSystem.DeleteFile(GetPath(path));

	public ItemInfo GetItemInfo(string path) => fileSystem.GetItemInfo(GetPath(path));

	public void SetItemInfo(string path, ItemInfo info) => fileSystem.SetItemInfo(GetPath(path), info);

	public void CopyFile(string sourcePath, string targetPath)
		=> fileSystem.CopyFile(GetPath(sourcePath), GetPath(targetPath));

	public void RenameItem(string sourcePath, string targetPath)
	{
		if (Normalize(sourcePath) == "/") throw new FileSystemException2(FileSystemErrorCode.AccessDenied);
		fileSystem.MoveDirectory(GetPath(sourcePath), GetPath(targetPath));
	}

	/// <summary>
	/// The path settings the client works with.
	/// </summary>
	public IItemEnumerator2 EnumerateRoots() => clientSettings;

	private string Normalize(string path)
	{
		if (path == null) throw new ArgumentNullException(nameof(path));
		try
		{
			return clientSettings.Combine("/", path);
		}
		catch (ArgumentException)
		{
			throw new FileSystemException2(FileSystemErrorCode.InvalidPath);
		}
	}

	private string GetPath(string path) => ToInnerPath(Normalize(path));

	private string ToInnerPath(string virtualPath)
	{
		if (virtualPath == "/")
			return rootPath.Length == 0 ? innerSettings.DirectorySeparator.ToString() : rootPath;

		return rootPath + virtualPath.Replace('/', innerSettings.DirectorySeparator);
	}
}
