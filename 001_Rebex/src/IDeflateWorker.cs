using System;
using System.IO;
using System.IO.Compression;

/// <summary>
/// Deflate compressor (RFC 1951) on top of <see cref="DeflateStream"/>; its output is kept until read by Process.
/// </summary>
internal class IDeflateWorker : ICompressor
{
	private readonly CompressionLevel level;
	private readonly MemoryStream output;
	private int outputOffset;
	private Stream deflater;
	private bool finished;
	private bool wroteData;
	private CompressorState state;

	public IDeflateWorker(bool enhanced, int level, int bufferSize, int memoryLevel, ILogSink log)
	{
		// Deflate64 can be read but not written.
		if (enhanced)
			throw new NotSupportedException("Specified compression method is not supported.");
		this.level = level <= 0 ? CompressionLevel.NoCompression : level < 6 ? CompressionLevel.Fastest : level < 9 ? CompressionLevel.Optimal : CompressionLevel.SmallestSize;
		output = new MemoryStream(bufferSize);
	}

	public CompressorState State
	{
		get { return state; }
	}

	protected virtual Stream CreateStream(Stream sink, CompressionLevel level)
	{
		return new DeflateStream(sink, level, true);
	}

	/// <summary>
	/// The whole compressed form of empty data, which the platform's stream does not write.
	/// </summary>
	protected virtual byte[] EmptyData
	{
		// One final fixed-Huffman block holding only its end code.
		get { return new byte[] { 3, 0 }; }
	}

	protected MemoryStream Output
	{
		get { return output; }
	}

	/// <summary>
	/// Called with each input block before it is compressed.
	/// </summary>
	protected virtual void OnInput(byte[] buffer, int offset, int count)
	{
	}

	/// <summary>
	/// Called once the compressed data has ended.
	/// </summary>
	protected virtual void OnFinish()
	{
	}

	public void SetInput(byte[] buffer, int offset, int count, FlushMode flush)
	{
		if (state != CompressorState.NewInput)
			throw new InvalidOperationException("SetInput method can be called only when State is CompressorState.NewInput.");
		if (deflater == null)
			deflater = CreateStream(output, level);

		OnInput(buffer, offset, count);
		deflater.Write(buffer, offset, count);
		wroteData |= count > 0;
		switch (flush)
		{
			case FlushMode.None:
				break;
			case FlushMode.Finish:
			case FlushMode.FullFlush:
				// FullFlush is what the scheduler asks of the chunk that ends the data.
				deflater.Dispose();
				if (!wroteData)
					output.Write(EmptyData, 0, EmptyData.Length);
				finished = true;
				OnFinish();
				break;
			default:
				deflater.Flush();
				break;
		}
		UpdateState();
	}

	public int Process(byte[] buffer, int offset, int count)
	{
		if (state != CompressorState.Error2)
			throw new InvalidOperationException("Process method can be called only when State is CompressorState.MoreOutput.");
		int n = Math.Min(count, (int)output.Length - outputOffset);
		Array.Copy(output.GetBuffer(), outputOffset, buffer, offset, n);
		outputOffset += n;
		if (outputOffset == output.Length)
		{
			output.SetLength(0);
			outputOffset = 0;
		}
		UpdateState();
		return n;
	}

	public int Finish()
	{
		if (state != CompressorState.FinishPending)
			throw new InvalidOperationException("Finish method can be called only when State is CompressorState.Finish.");
		return 0;
	}

	public virtual void Reset()
	{
		if (deflater != null && !finished)
			deflater.Dispose();
		deflater = null;
		finished = false;
		wroteData = false;
		output.SetLength(0);
		outputOffset = 0;
		state = CompressorState.NewInput;
	}

	private void UpdateState()
	{
		if (output.Length > outputOffset)
			state = CompressorState.Error2;
		else
			state = finished ? CompressorState.FinishPending : CompressorState.NewInput;
	}
}
