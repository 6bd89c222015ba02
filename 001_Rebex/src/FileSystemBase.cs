using System;

/// <summary>
/// Base of the file systems that serve a session's operations from a store (the local disk, a
/// virtual tree). Paths reach it already resolved to the store's own form.
/// </summary>
internal abstract class FileSystemBase : IFileSystem
{
	public abstract EntryEnumerator EnumerateItems(string path, string pattern);

	public abstract FileHandle OpenFile(string path, FileOpenMode mode, FileAccessOptions access);

	public abstract void CreateDirectory(string path);

	public abstract void DeleteDirectory(string path);

	public abstract void DeleteFile(string path);

	public abstract ItemInfo GetItemInfo(string path);

	public abstract void SetItemInfo(string path, ItemInfo info);

	public abstract void CopyFile(string sourcePath, string targetPath);

	public abstract void MoveDirectory(string sourcePath, string targetPath);

	public abstract IItemEnumerator2 GetPathSettings();

	/// <summary>
	/// An error with the code's standard message.
	/// </summary>
	protected internal static FileSystemException2 GetWellknownException(FileSystemErrorCode code)
		=> new FileSystemException2(code);

	internal static FileSystemException2 CreateException(FileSystemErrorCode code)
		=> new FileSystemException2(code);

	/// <summary>
	/// Wraps an error of the store under the code of the failed operation; a file system error
	/// passes through unchanged.
	/// </summary>
	internal static FileSystemException2 CreateException(FileSystemErrorCode code, Exception error)
		=> WrapException(code, error);

	internal static FileSystemException2 WrapException(FileSystemErrorCode code, Exception error)
	{
		if (error is FileSystemException2 fse) return fse;
		return new FileSystemException2(code, 0, FileSystemException2.GetMessage(code), error);
	}

	/// <summary>
	/// Rejects a mode or an access value outside the defined ones.
	/// </summary>
	protected static void validateArguments(FileOpenMode mode, FileAccessOptions access)
	{
		if (mode < FileOpenMode.CreateNew || mode > FileOpenMode.Append)
			throw new ArgumentOutOfRangeException(nameof(mode));
		if (access < FileAccessOptions.Read || access > FileAccessOptions.ReadWrite)
			throw new ArgumentOutOfRangeException(nameof(access));
	}
}
