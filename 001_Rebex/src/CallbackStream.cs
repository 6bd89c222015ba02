using System;
using System.IO;

/// <summary>
/// A stream whose every member is carried out by the delegate given for it in <see cref="Callbacks"/>.
/// </summary>
internal class CallbackStream : Stream
{
	private readonly Callbacks callbacks;

	public CallbackStream(Callbacks callbacks)
	{
		// Each member invokes its delegate, so a member whose delegate is unset throws
		// NullReferenceException when used.
		this.callbacks = callbacks ?? throw new ArgumentNullException(nameof(callbacks));
	}

	public override bool CanRead => callbacks.CanRead();

	public override bool CanSeek => callbacks.CanSeek();

	public override bool CanWrite => callbacks.CanWrite();

	public override long Length => callbacks.GetLength();

	public override long Position
	{
		get => callbacks.GetPosition();
		// Setting Position goes to SetPosition, never to Seek.
		set => callbacks.SetPosition(value);
	}

	public override void Flush() => callbacks.Flush();

	public override int Read(byte[] buffer, int offset, int count) => callbacks.Read(buffer, offset, count);

	public override long Seek(long offset, SeekOrigin origin) => callbacks.Seek(offset, origin);

	public override void SetLength(long value) => callbacks.SetLength(value);

	public override void Write(byte[] buffer, int offset, int count) => callbacks.Write(buffer, offset, count);

	protected override void Dispose(bool disposing)
	{
		// Close runs on every Dispose(true) call, but not when a finalizer disposes.
		if (disposing)
			callbacks.Close();
		base.Dispose(disposing);
	}

	internal class Callbacks
	{
		public Func<bool> CanRead { get; set; }

		public Func<bool> CanWrite { get; set; }

		public Func<bool> CanSeek { get; set; }

		public Action Flush { get; set; }

		public Func<long, SeekOrigin, long> Seek { get; set; }

		public Func<long> GetLength { get; set; }

		public Func<long> GetPosition { get; set; }

		public Action<long> SetPosition { get; set; }

		public Func<byte[], int, int, int> Read { get; set; }

		public Action<byte[], int, int> Write { get; set; }

		public Action<long> SetLength { get; set; }

		public Action Close { get; set; }
	}
}
