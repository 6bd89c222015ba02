using System;
using System.IO;
using System.Threading;

/// <summary>
/// A bounded in-memory pipe between two threads: what is written to WriteStream is read from
/// ReadStream. Reads wait for data and return 0 once the write side is closed and the pipe is
/// empty; writes wait for free space. Closing the pipe ends both sides.
/// </summary>
internal class ShellPipe
{
	private readonly RingBuffer buffer;
	private readonly object syncRoot;
	private bool writeClosed;
	private bool closed;

	public ShellPipe(int capacity)
	{
		this.buffer = new RingBuffer(capacity);
		this.syncRoot = new object();
		this.ReadStream = new PipeReader(this);
		this.WriteStream = new PipeWriter(this);
	}

	/// <summary>
	/// Raised after bytes have been taken from the pipe, so the writer can be given more room.
	/// </summary>
	public event EventHandler DataRead;

	public Stream ReadStream { get; private set; }

	public Stream WriteStream { get; private set; }

	public int FreeSpace
	{
		get
		{
			lock (this.syncRoot)
				return this.buffer.FreeSpace;
		}
	}

	public void Close()
	{
		lock (this.syncRoot)
		{
			this.closed = true;
			this.writeClosed = true;
			Monitor.PulseAll(this.syncRoot);
		}
	}

	private void CloseWriter()
	{
		lock (this.syncRoot)
		{
			this.writeClosed = true;
			Monitor.PulseAll(this.syncRoot);
		}
	}

	private int Read(byte[] data, int offset, int count)
	{
		if (count == 0)
			return 0;
		int read;
		lock (this.syncRoot)
		{
			while (this.buffer.Count == 0)
			{
				if (this.closed)
					throw new ObjectDisposedException("ShellPipe");
				if (this.writeClosed)
					return 0;
				Monitor.Wait(this.syncRoot);
			}
			read = this.buffer.Read(data, offset, count);
			Monitor.PulseAll(this.syncRoot);
		}
		EventHandler handler = this.DataRead;
		if (handler != null)
			handler(this, EventArgs.Empty);
		return read;
	}

	private void Write(byte[] data, int offset, int count)
	{
		while (count > 0)
		{
			lock (this.syncRoot)
			{
				while (this.buffer.FreeSpace == 0 && !this.writeClosed)
					Monitor.Wait(this.syncRoot);
				if (this.writeClosed)
					throw new ObjectDisposedException("ShellPipe");
				int n = Math.Min(count, this.buffer.FreeSpace);
				this.buffer.Write(data, offset, n);
				offset += n;
				count -= n;
				Monitor.PulseAll(this.syncRoot);
			}
		}
	}

	private abstract class PipeStream : Stream
	{
		protected readonly ShellPipe pipe;

		protected PipeStream(ShellPipe pipe)
		{
			this.pipe = pipe;
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override long Length
		{
			get { throw new NotSupportedException(); }
		}

		public override long Position
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public override void Flush()
		{
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}
	}

	private sealed class PipeReader : PipeStream
	{
		public PipeReader(ShellPipe pipe) : base(pipe)
		{
		}

		public override bool CanRead
		{
			get { return true; }
		}

		public override bool CanWrite
		{
			get { return false; }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return this.pipe.Read(buffer, offset, count);
		}
	}

	private sealed class PipeWriter : PipeStream
	{
		public PipeWriter(ShellPipe pipe) : base(pipe)
		{
		}

		public override bool CanRead
		{
			get { return false; }
		}

		public override bool CanWrite
		{
			get { return true; }
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			this.pipe.Write(buffer, offset, count);
		}

		protected override void Dispose(bool disposing)
		{
			// Closing the write side lets the reader drain what is left and then see the end.
			if (disposing)
				this.pipe.CloseWriter();
			base.Dispose(disposing);
		}
	}
}
