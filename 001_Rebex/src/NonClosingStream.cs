using System;
using System.IO;

/// <summary>
/// Passes every call to an inner stream; closing it closes the inner stream only when it was not
/// asked to leave it open. Derived streams add their work in OnClose or Dispose().
/// </summary>
internal class NonClosingStream : Stream
{
	private readonly Stream inner;
	private readonly bool leaveOpen;
	private bool disposed;

	public NonClosingStream(Stream inner, bool leaveOpen)
	{
		if (inner == null)
			throw new ArgumentNullException(nameof(inner));
		this.inner = inner;
		this.leaveOpen = leaveOpen;
	}

	internal Stream InnerStream => inner;

	internal bool IsDisposed => disposed;

	public void CheckDisposed()
	{
		if (disposed)
			throw new ObjectDisposedException(GetType().Name);
	}

	public override bool CanRead => !disposed && inner.CanRead;

	public override bool CanSeek => !disposed && inner.CanSeek;

	public override bool CanWrite => !disposed && inner.CanWrite;

	public override long Length
	{
		get
		{
			CheckDisposed();
			return inner.Length;
		}
	}

	public override long Position
	{
		get
		{
			CheckDisposed();
			return inner.Position;
		}
		set
		{
			CheckDisposed();
			inner.Position = value;
		}
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		CheckDisposed();
		return inner.Read(buffer, offset, count);
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		CheckDisposed();
		inner.Write(buffer, offset, count);
	}

	public override void Flush()
	{
		CheckDisposed();
		inner.Flush();
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		CheckDisposed();
		return inner.Seek(offset, origin);
	}

	public override void SetLength(long value)
	{
		CheckDisposed();
		inner.SetLength(value);
	}

	/// <summary>Called once when the stream is closed; closes the inner stream unless it is left open.</summary>
	protected virtual void OnClose()
	{
		if (!leaveOpen)
			inner.Dispose();
	}

	/// <summary>Closes the stream once; derived streams finish their output before calling this.</summary>
	protected new virtual void Dispose()
	{
		if (disposed)
			return;
		try
		{
			OnClose();
		}
		finally
		{
			disposed = true;
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
			Dispose();
		base.Dispose(disposing);
	}
}
