/*
 * Refuses almost every operation with a FileSystemException2 carrying NotSupported; only
 * GetItemInfo for the root path and GetPathSettings succeed.
 */
using System;
using Rebex.IO;

internal class UnsupportedFileSystem : IFileSystem
{
	/// <summary>
	/// A new exception object is built for each throw rather than one shared instance.
	/// </summary>
	private static Exception AccessFilesMissingException()
	{
		return new FileSystemException2(FileSystemErrorCode.NotSupported);
	}

	EntryEnumerator IFileSystem.EnumerateItems(string path, string pattern)
	{
		throw AccessFilesMissingException();
	}

	FileHandle IFileSystem.OpenFile(string path, FileOpenMode mode, FileAccessOptions access)
	{
		throw AccessFilesMissingException();
	}

	void IFileSystem.CreateDirectory(string path)
	{
		throw AccessFilesMissingException();
	}

	void IFileSystem.DeleteDirectory(string path)
	{
		throw AccessFilesMissingException();
	}

	void IFileSystem.DeleteFile(string path)
	{
		throw AccessFilesMissingException();
	}

	ItemInfo IFileSystem.GetItemInfo(string path)
	{
		// The match is exact string equality, so only "/" itself is answered and "", "//" or any
		// other path throws. The root comes back as a directory named ".".
		if (path == "/")
		{
			return new ItemInfo(ItemType.Directory, null, ".", null, null, null, null);
		}
		throw AccessFilesMissingException();
	}

	void IFileSystem.SetItemInfo(string path, ItemInfo info)
	{
		throw AccessFilesMissingException();
	}

	void IFileSystem.CopyFile(string source, string destination)
	{
		throw AccessFilesMissingException();
	}

	void IFileSystem.MoveDirectory(string source, string destination)
	{
		throw AccessFilesMissingException();
	}

	IItemEnumerator2 IFileSystem.GetPathSettings()
	{
		return new IItemEnumerator2('/', '/', '/', true, false, new char[] { });
	}
}
