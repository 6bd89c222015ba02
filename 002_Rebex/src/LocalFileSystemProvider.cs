/*
 * Implements the provider operations on top of System.IO. Each operation checks its arguments,
 * calls the File, Directory, FileInfo or DirectoryInfo APIs, and turns .NET exceptions into
 * FileSystemException2 response codes through TranslateException. Directory listing returns a
 * FileEntryEnumerator, which yields "." and ".." first and then resolves each listed path through
 * GetItemInfo. Opening a file returns a FileStreamAdapter, which wraps a FileStream and maps its
 * failures to read, write or seek error codes.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Access to the local file system, .NET implementation.
/// </summary>
internal class LocalFileSystemProvider : FileSystemProvider
{
	/// <summary>
	/// Enumerates items using the specified pattern.
	/// </summary>
	/// <param name="path">Path to enumerate.</param>
	/// <param name="pattern">Filter applied to file names.</param>
	/// <returns>Collection of items in the specified directory, starting with "." and "..".</returns>
	public override IStateReader EnumerateEntries(string path, string pattern)
	{
		if (path == null) throw new ArgumentNullException("path");
		// A null or empty pattern falls back to "*", which matches every name.
		if (string.IsNullOrEmpty(pattern)) pattern = "*";

		var di = GetDirectoryInfo(path);
		// The existence check comes first so that a missing directory reports DirectoryNotFound.
		if (!di.Exists) throw CreateError(ResponseCode.DirectoryNotFound);

		// Both dot entries are built from the listed directory's own info and only renamed, so
		// they carry its attributes and times and have no length.
		var dotItem = CreateEntry(di, ".");
		var ddotItem = CreateEntry(di, "..");

		FileEntryEnumerator items;
		try
		{
			// On legacy platforms the whole listing is read here. Elsewhere names are read lazily,
			// so later read errors surface in GetNextItem, which also translates them.
			if (ArgumentValidator.IsLegacyPlatform)
				items = new FileEntryEnumerator(dotItem, ddotItem, Directory.GetFileSystemEntries(path, pattern));
			else
				items = new FileEntryEnumerator(dotItem, ddotItem, Directory.EnumerateFileSystemEntries(path, pattern));
		}
		catch (Exception e)
		{
			throw TranslateException(e);
		}

		return items;
	}

	/// <summary>
	/// Opens a file.
	/// </summary>
	public override IStreamChannel OpenFile(string path, AccessMode mode, OpenFlags access)
	{
		if (path == null) throw new ArgumentNullException("path");
		CheckOpenArguments(mode, access);

		try
		{
			var fileAccess = access;
			// File.Open rejects CreateNew, Create or Truncate when the access is read-only. For
			// example, Create with Read opens the file ReadWrite, but the adapter still gets Read,
			// so writes through it stay refused. The casts rely on AccessMode and OpenFlags having
			// the numeric values of FileMode and FileAccess.
			if ((access & OpenFlags.ReadWrite) == OpenFlags.Read &&
				(mode == AccessMode.CreateNew || mode == AccessMode.Create || mode == AccessMode.Truncate))
			{
				fileAccess = OpenFlags.ReadWrite;
			}

			return new FileStreamAdapter(File.Open(path, (FileMode)mode, (System.IO.FileAccess)fileAccess), access);
		}
		catch (Exception e)
		{
			throw TranslateException(e);
		}
	}

	/// <summary>
	/// Creates a directory.
	/// </summary>
	public override void CreateDirectory(string path)
	{
		if (path == null) throw new ArgumentNullException("path");
		// An existing directory reports AlreadyExists and a missing parent reports
		// DirectoryNotFound. As a result only one level is ever created, even though
		// Directory.CreateDirectory would also create intermediate directories.
		if (Directory.Exists(path)) throw CreateError(ResponseCode.AlreadyExists);
		if (!Directory.Exists(Path.GetDirectoryName(path))) throw CreateError(ResponseCode.DirectoryNotFound);

		try
		{
			Directory.CreateDirectory(path);
		}
		catch (Exception e)
		{
			throw TranslateException(e);
		}
	}

	/// <summary>
	/// Deletes a directory.
	/// </summary>
	public override void DeleteDirectory(string path)
	{
		if (path == null) throw new ArgumentNullException("path");

		try
		{
			// The non-recursive delete fails on a non-empty directory, and TranslateException maps
			// that IOException to GeneralError.
			Directory.Delete(path);
		}
		catch (Exception e)
		{
			throw TranslateException(e);
		}
	}

	/// <summary>
	/// Deletes a file.
	/// </summary>
	public override void DeleteFile(string path)
	{
		if (path == null) throw new ArgumentNullException("path");
		// FileInfo.Exists is false for directories, so a directory path reports FileNotFound here.
		if (!GetFileInfo(path).Exists) throw CreateError(ResponseCode.FileNotFound);

		try
		{
			File.Delete(path);
		}
		catch (Exception e)
		{
			throw TranslateException(e);
		}
	}

	/// <summary>
	/// Gets information about a file or directory.
	/// </summary>
	public override FileEntry2 GetItem(string path)
	{
		return GetItemInfo(path);
	}

	/// <summary>
	/// Tries the path as a file first, then as a directory, and returns null when neither exists.
	/// It is static so that the enumerator can call it for each listed path.
	/// </summary>
	internal static FileEntry2 GetItemInfo(string path)
	{
		if (path == null) throw new ArgumentNullException("path");

		FileSystemInfo info = GetFileInfo(path);
		if (!info.Exists)
		{
			info = GetDirectoryInfo(path);
			if (!info.Exists) return null;
		}

		return CreateEntry(info, null);
	}

	private static FileEntry2 CreateEntry(FileSystemInfo info, string name)
	{
		var type = info is FileInfo ? Rebex.IO.ItemType.File : Rebex.IO.ItemType.Directory;
		// Only six attribute bits are kept and cast to PermissionFlags2, which relies on matching
		// numeric values. For example, a read-only hidden file keeps ReadOnly and Hidden, while
		// the Directory bit is dropped because the type already carries it.
		var attributes = (PermissionFlags2)(info.Attributes & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System | FileAttributes.Archive | FileAttributes.SparseFile | FileAttributes.ReparsePoint));

		// A null name means the item's own name is used. Only the dot entries pass a name.
		if (name == null) name = info.Name;

		var file = info as FileInfo;
		long? length = file != null ? file.Length : (long?)null;

		return new FileEntry2(type, attributes, name, length, info.CreationTime, info.LastWriteTime, info.LastAccessTime);
	}

	/// <summary>
	/// Sets times and length of a file.
	/// </summary>
	public override void SetItemInfo(string path, FileEntry2 info)
	{
		if (path == null) throw new ArgumentNullException("path");

		var file = GetFileInfo(path);
		// A directory path returns without applying anything. A path that is neither a file nor a
		// directory reports DirectoryNotFound.
		if (!file.Exists)
		{
			if (GetDirectoryInfo(path).Exists) return;
			throw CreateError(ResponseCode.DirectoryNotFound);
		}

		// Each time is written only when its flag is set in Fields, so unflagged times keep their
		// values.
		if ((info.Fields & (SecurityOptions.CreationTime | SecurityOptions.LastWriteTime | SecurityOptions.LastAccessTime)) != 0)
		{
			if ((info.Fields & SecurityOptions.LastAccessTime) != 0) file.LastAccessTime = info.LastAccessTime;
			if ((info.Fields & SecurityOptions.LastWriteTime) != 0) file.LastWriteTime = info.LastWriteTime;
			if ((info.Fields & SecurityOptions.CreationTime) != 0) file.CreationTime = info.CreationTime;
		}

		if ((info.Fields & SecurityOptions.Length) != 0)
		{
			try
			{
				// SetLength truncates or extends the file to the requested length.
				using (var stream = File.Open(path, FileMode.Open))
				{
					stream.SetLength(info.Length);
				}
			}
			catch (Exception e)
			{
				throw TranslateException(e);
			}
		}
	}

	/// <summary>
	/// Copies a file.
	/// </summary>
	public override void CopyFile(string sourcePath, string targetPath)
	{
		if (sourcePath == null) throw new ArgumentNullException("sourcePath");
		if (targetPath == null) throw new ArgumentNullException("targetPath");

		try
		{
			// This exception is raised inside the try, so TranslateException reports it as
			// GeneralError "I/O error." with the original as the inner exception. File.Copy also
			// fails when the target already exists.
			if (Directory.Exists(sourcePath)) throw new NotSupportedException("COPY is not supported for directories.");
			File.Copy(sourcePath, targetPath);
		}
		catch (Exception e)
		{
			throw TranslateException(e);
		}
	}

	/// <summary>
	/// Moves a file or directory.
	/// </summary>
	public override void MoveItem(string sourcePath, string targetPath)
	{
		if (sourcePath == null) throw new ArgumentNullException("sourcePath");
		if (targetPath == null) throw new ArgumentNullException("targetPath");

		try
		{
			// Directory.Move also moves files, so this one call serves both kinds of item.
			Directory.Move(sourcePath, targetPath);
		}
		catch (Exception e)
		{
			throw TranslateException(e);
		}
	}

	/// <summary>
	/// Gets the path format of the local file system.
	/// </summary>
	public override PathFormat GetPathFormat()
	{
		return new PathFormat(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, Path.VolumeSeparatorChar, false, true, ArgumentValidator.IsCaseSensitivePlatform());
	}

	/// <summary>
	/// Path-parsing failures from the constructor become InvalidPath. Any other error goes through
	/// TranslateException.
	/// </summary>
	private static FileInfo GetFileInfo(string path)
	{
		try
		{
			return new FileInfo(path);
		}
		catch (NotSupportedException)
		{
			throw new FileSystemException2(ResponseCode.InvalidPath);
		}
		catch (ArgumentException)
		{
			throw new FileSystemException2(ResponseCode.InvalidPath);
		}
		catch (Exception e)
		{
			throw TranslateException(e);
		}
	}

	private static DirectoryInfo GetDirectoryInfo(string path)
	{
		try
		{
			return new DirectoryInfo(path);
		}
		catch (NotSupportedException)
		{
			throw new FileSystemException2(ResponseCode.InvalidPath);
		}
		catch (ArgumentException)
		{
			throw new FileSystemException2(ResponseCode.InvalidPath);
		}
		catch (Exception e)
		{
			throw TranslateException(e);
		}
	}

	/// <summary>
	/// Argument errors are thrown here directly, while all other errors are returned. Because
	/// callers write "throw TranslateException(e)", the exception propagates either way. An
	/// ArgumentException for the parameter "path" gives InvalidPath, and any other argument error
	/// gives GeneralError.
	/// </summary>
	private static Exception TranslateException(Exception error)
	{
		var argumentError = error as ArgumentException;
		if (argumentError != null)
		{
			if (argumentError.ParamName == "path") throw CreateError(ResponseCode.InvalidPath);
			throw new FileSystemException2(ResponseCode.GeneralError, 0, "Invalid argument.", error);
		}

		if (error is FileNotFoundException) return CreateError(ResponseCode.FileNotFound);
		if (error is DirectoryNotFoundException) return CreateError(ResponseCode.DirectoryNotFound);
		if (error is DriveNotFoundException) return CreateError(ResponseCode.InvalidPath);
		if (error is PathTooLongException) return CreateError(ResponseCode.InvalidPath);

		return new FileSystemException2(ResponseCode.GeneralError, 0, "I/O error.", error);
	}

	/// <summary>
	/// The two dot entries are each handed out once and then cleared. hasNext holds a one-step
	/// lookahead over the path enumerator.
	/// </summary>
	private sealed class FileEntryEnumerator : IStateReader, IFlowControl
	{
		IEnumerator<string> enumerator;
		FileEntry2 ditem;
		FileEntry2 dditem;
		bool hasNext;

		public FileEntryEnumerator(FileEntry2 ditem, FileEntry2 dditem, IEnumerable<string> items)
		{
			this.ditem = ditem;
			this.dditem = dditem;
			this.enumerator = items.GetEnumerator();

			// Priming the enumerator here means the first enumeration error is raised inside
			// EnumerateEntries' try block.
			this.hasNext = enumerator.MoveNext();
		}

		string NextFile()
		{
			// After ReleaseResources the enumerator is null. This exception then reaches
			// GetNextItem, which reports it as GeneralError.
			if (enumerator == null) throw new ObjectDisposedException(GetType().FullName);

			if (hasNext)
			{
				var path = enumerator.Current;
				hasNext = enumerator.MoveNext();
				return path;
			}

			return null;
		}

		public FileEntry2 GetNextItem()
		{
			// Items come in this order: ".", then "..", then the listed paths, then null at the
			// end.
			var item = ditem;
			if (item != null)
			{
				ditem = null;
				return item;
			}

			item = dditem;
			if (item != null)
			{
				dditem = null;
				return item;
			}

			string path = null;
			do
			{
				try
				{
					path = NextFile();
				}
				catch (Exception e)
				{
					throw TranslateException(e);
				}

				if (path == null) return null;

				// An entry deleted after it was listed yields null here and is skipped.
				item = GetItemInfo(path);
			}
			while (item == null);
			return item;
		}

		public void ApplyInfo(FileEntry2 item)
		{
		}

		/// <summary>
		/// Repeated calls do nothing once the enumerator has been released.
		/// </summary>
		public void ReleaseResources(bool disposing)
		{
			if (enumerator == null) return;
			enumerator.Dispose();
			enumerator = null;
		}

	}

	private class FileStreamAdapter : ProviderStream
	{
		private FileStream stream;

		public FileStreamAdapter(FileStream stream, OpenFlags access) : base(access)
		{
			this.stream = stream;
		}

		public override void Dispose2(bool disposing)
		{
			if (stream == null) return;
			// Flush(true) pushes operating-system buffers to disk before closing. Setting the
			// field to null makes later calls fail in EnsureNotDisposed and makes a second dispose
			// do nothing.
			stream.Flush(true);
			stream.Close();
			stream = null;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			// Checks run in this order: buffer bounds, then disposal, then whether the open access
			// allows reading.
			ArgumentValidator.CheckBuffer(buffer, offset, count);
			EnsureNotDisposed();
			EnsureReadable();

			try
			{
				return stream.Read(buffer, offset, count);
			}
			catch (Exception e)
			{
				throw FileSystemProvider.WrapError(ResponseCode.ReadError, e);
			}
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			ArgumentValidator.CheckBuffer(buffer, offset, count);
			EnsureNotDisposed();
			EnsureWritable();

			try
			{
				stream.Write(buffer, offset, count);
			}
			catch (Exception e)
			{
				throw FileSystemProvider.WrapError(ResponseCode.WriteError, e);
			}
		}

		public override long Seek(SeekMode origin, long offset)
		{
			EnsureNotDisposed();

			try
			{
				return stream.Seek(offset, ToSeekOrigin(origin));
			}
			catch (Exception e)
			{
				throw FileSystemProvider.WrapError(ResponseCode.SeekError, e);
			}
		}

		public override void SetItemInfo(FileEntry2 info)
		{
			EnsureNotDisposed();

			try
			{
				// Only the Length field is honoured, and all other fields are ignored. Failures
				// are translated like provider errors rather than wrapped with a stream error
				// code.
				if ((info.Fields & SecurityOptions.Length) != 0) stream.SetLength(info.Length);
			}
			catch (Exception e)
			{
				throw LocalFileSystemProvider.TranslateException(e);
			}
		}

		private SeekOrigin ToSeekOrigin(SeekMode origin)
		{
			switch (origin)
			{
				case SeekMode.Begin:
					return SeekOrigin.Begin;
				case SeekMode.Current:
					return SeekOrigin.Current;
				case SeekMode.End:
					return SeekOrigin.End;
				default:
					// ToSeekOrigin is called inside Seek's try block, so this exception ends up
					// wrapped as SeekError.
					throw new InvalidOperationException(StringFormatter.Format("Unknown FileSeekOrigin: {0}", new object[] { origin }));
			}
		}

		private void EnsureNotDisposed()
		{
			if (stream == null) throw new ObjectDisposedException(GetType().FullName);
		}

		public override void Flush()
		{
			// Like Dispose2, this flushes all the way to disk rather than only the FileStream's
			// own buffer.
			stream.Flush(true);
		}
	}
}
