using System;
using System.IO;
using System.IO.Compression;

/// <summary>
/// Deflate decompressor (RFC 1951) on top of <see cref="DeflateStream"/>: input handed to SetInput
/// is kept until the decompressor reads it.
/// </summary>
internal class DeflaterWithHeader : ICompressor
{
	private readonly InputQueue input = new InputQueue();
	private Stream inflater;
	protected CompressorState state;

	public DeflaterWithHeader(bool enhanced, ILogSink log)
	{
		// Deflate64 (enhanced) is not read by the platform's decompressor.
		if (enhanced)
			throw new NotSupportedException("Specified compression method is not supported.");
	}

	public CompressorState State
	{
		get { return state; }
	}

	protected InputQueue Input
	{
		get { return input; }
	}

	protected virtual Stream CreateStream(Stream source)
	{
		return new DeflateStream(source, CompressionMode.Decompress, true);
	}

	public virtual void SetInput(byte[] buffer, int offset, int count, FlushMode flush)
	{
		if (state != CompressorState.NewInput)
			throw new InvalidOperationException("SetInput method can be called only when State is CompressorState.NewInput.");
		input.Append(buffer, offset, count);
		state = CompressorState.Error2;
	}

	public virtual int Process(byte[] buffer, int offset, int count)
	{
		if (state != CompressorState.Error2)
			throw new InvalidOperationException("Process method can be called only when State is CompressorState.MoreOutput.");
		if (inflater == null)
			inflater = CreateStream(input);

		input.Starved = false;
		int n;
		try
		{
			n = inflater.Read(buffer, offset, count);
		}
		catch (InvalidDataException ex)
		{
			throw new InvalidDataException("Invalid compressed data.", ex);
		}
		if (n > 0)
			return n;

		// No output: either the decompressor used up the input and asked for more, or the data has ended.
		state = input.Starved ? CompressorState.NewInput : CompressorState.FinishPending;
		return 0;
	}

	public int Finish()
	{
		if (state != CompressorState.FinishPending)
			throw new InvalidOperationException("Finish method can be called only when State is CompressorState.Finish.");
		return 0;
	}

	protected void Restart()
	{
		if (inflater != null)
			inflater.Dispose();
		inflater = null;
		state = CompressorState.NewInput;
	}

	/// <summary>
	/// The input not yet read by the decompressor. A read that finds it empty returns 0 and sets Starved.
	/// </summary>
	protected class InputQueue : Stream
	{
		private byte[] data = new byte[0];
		private int start;
		private int end;

		public bool Starved;

		/// <summary>
		/// The most bytes one read returns, so that a decompressor can be kept from reading past the end of its data.
		/// </summary>
		public int MaxRead = int.MaxValue;

		public int Available
		{
			get { return end - start; }
		}

		public byte this[int index]
		{
			get { return data[start + index]; }
		}

		public void Append(byte[] buffer, int offset, int count)
		{
			if (data.Length - end < count)
			{
				byte[] newData = new byte[Math.Max(data.Length * 2, end - start + count)];
				Array.Copy(data, start, newData, 0, end - start);
				end -= start;
				start = 0;
				data = newData;
			}
			Array.Copy(buffer, offset, data, end, count);
			end += count;
		}

		public void Skip(int count)
		{
			start += count;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int n = Math.Min(Math.Min(count, MaxRead), end - start);
			if (n == 0)
			{
				Starved = true;
				return 0;
			}
			Array.Copy(data, start, buffer, offset, n);
			start += n;
			if (start == end)
				start = end = 0;
			return n;
		}

		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => false;
		public override long Length => throw new NotSupportedException();
		public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();
		public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
	}
}
