using System;

/// <summary>
/// The file operations a session runs on its file system: listing, opening files, creating and
/// removing items, reading and writing item info, copying, moving and the path settings.
/// </summary>
internal interface IFileSystem
{
	EntryEnumerator EnumerateItems(string path, string pattern);

	FileHandle OpenFile(string path, FileOpenMode mode, FileAccessOptions access);

	void CreateDirectory(string path);

	void DeleteDirectory(string path);

	void DeleteFile(string path);

	/// <summary>
	/// Returns null when no item stands at the path.
	/// </summary>
	ItemInfo GetItemInfo(string path);

	void SetItemInfo(string path, ItemInfo info);

	void CopyFile(string sourcePath, string targetPath);

	/// <summary>
	/// Moves or renames a file or a directory.
	/// </summary>
	void MoveDirectory(string sourcePath, string targetPath);

	IItemEnumerator2 GetPathSettings();
}
