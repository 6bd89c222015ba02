/*
 * Lets a caller decide how and where each file system operation runs. Each call is packed into a
 * Func<object> closure over the inner file system and handed to the invoker delegate. The object
 * the invoker returns is then cast back to the interface's return type. The invoker therefore has
 * to run the closure and pass back its result unchanged; anything else makes the casts in
 * EnumerateItems, OpenFile and GetItemInfo throw or yield the wrong value.
 */
using System;
using Rebex.IO;

/// <summary>
/// Wraps a file system and runs each of its operations through a supplied invoker delegate.
/// </summary>
internal class FileSystemInvoker : IFileSystem
{
	/// <summary>
	/// Inner file system; every call except GetPathSettings is passed to it through the invoker.
	/// </summary>
	private readonly IFileSystem _fsa;
	private System.Func<System.Func<object>, object> _requestStart;

	public FileSystemInvoker(IFileSystem fsa, System.Func<System.Func<object>, object> requestStart)
	{
		_fsa = fsa;
		_requestStart = requestStart;
	}

	EntryEnumerator IFileSystem.EnumerateItems(string path, string pattern)
	{
		return (EntryEnumerator)_requestStart(() => _fsa.EnumerateItems(path, pattern));
	}

	FileHandle IFileSystem.OpenFile(string path, FileOpenMode mode, FileAccessOptions access)
	{
		return (FileHandle)_requestStart(() => _fsa.OpenFile(path, mode, access));
	}

	void IFileSystem.CreateDirectory(string path)
	{
		// Operations without a result return null from the closure only to fit Func<object>, and
		// the invoker's return value is ignored.
		_requestStart(() => { _fsa.CreateDirectory(path); return null; });
	}

	void IFileSystem.DeleteDirectory(string path)
	{
		_requestStart(() => { _fsa.DeleteDirectory(path); return null; });
	}

	void IFileSystem.DeleteFile(string path)
	{
		_requestStart(() => { _fsa.DeleteFile(path); return null; });
	}

	ItemInfo IFileSystem.GetItemInfo(string path)
	{
		return (ItemInfo)_requestStart(() => (_fsa.GetItemInfo(path)));
	}

	void IFileSystem.SetItemInfo(string path, ItemInfo info)
	{
		_requestStart(() => { _fsa.SetItemInfo(path, info); return null; });
	}

	void IFileSystem.CopyFile(string source, string destination)
	{
		_requestStart(() => { _fsa.CopyFile(source, destination); return null; });
	}

	void IFileSystem.MoveDirectory(string source, string destination)
	{
		_requestStart(() => { _fsa.MoveDirectory(source, destination); return null; });
	}

	IItemEnumerator2 IFileSystem.GetPathSettings()
	{
		return _fsa.GetPathSettings();
	}
}
