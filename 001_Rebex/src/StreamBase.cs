using System;

/// <summary>
/// Base of open file handles: keeps the access given at open time and refuses reads or writes
/// that it does not allow. Close disposes the handle once.
/// </summary>
internal abstract class StreamBase : FileHandle
{
	private readonly FileAccessOptions access;
	private bool closed;

	protected StreamBase(FileAccessOptions access)
	{
		this.access = access;
	}

	protected FileAccessOptions Access => access;

	public abstract int Read(byte[] buffer, int offset, int count);

	public abstract void Write(byte[] buffer, int offset, int count);

	public abstract long Seek(SeekMode origin, long offset);

	public abstract void Flush();

	public virtual void SetItemInfo(ItemInfo item)
	{
		throw new FileSystemException2(FileSystemErrorCode.NotSupported);
	}

	/// <summary>
	/// Releases the store's handle; <paramref name="disposing"/> is true on an explicit close.
	/// </summary>
	public abstract void Dispose3(bool disposing);

	public void Close(bool completed)
	{
		if (closed) return;
		closed = true;
		Dispose3(true);
	}

	protected void OnBeforeRead() => EnsureReadable(access);

	protected void OnBeforeWrite() => EnsureWritable(access);

	internal static void EnsureReadable(FileAccessOptions access)
	{
		if ((access & FileAccessOptions.Read) == 0)
			throw new FileSystemException2(FileSystemErrorCode.AccessDenied, "The file was not opened for reading.");
	}

	internal static void EnsureWritable(FileAccessOptions access)
	{
		if ((access & FileAccessOptions.Write) == 0)
			throw new FileSystemException2(FileSystemErrorCode.AccessDenied, "The file was not opened for writing.");
	}
}
