/*
 * Wraps a channel together with a byte buffer and a flag; WriteAsync drains that buffer into the
 * caller's segment until it is empty and only then writes to the wrapped channel. ReadAsync
 * consults the flag through HasBufferedData to either report a full read or forward to the wrapped
 * channel. Dispose, DisposeAsync and FlushAsync go straight to the wrapped channel.
 */
using System;
using System.Threading.Tasks;

/// <summary>
/// Channel that first serves the supplied data and then forwards to the real channel.
/// </summary>
internal class BufferingChannel : IChannel, IAsyncReaderWriter, IAsyncReader, IDisposable, IAsyncDisposable, IAsyncWriter
{
	public BufferingChannel(IChannel realChannel, DataBuffer<byte> bufferedData)
	{
		if (realChannel == null) throw new ArgumentNullException(nameof(realChannel));
		this.realChannel = realChannel;
		this.bufferedData = bufferedData;
		this.readFlag = new AtomicFlag();
	}

	public void Dispose() => this.realChannel.Dispose();

	public ValueTask DisposeAsync() => this.realChannel.DisposeAsync();

	/// <summary>
	/// Not a pure query: it calls TryAcquire on the shared flag, so calling it changes the flag's
	/// state that ReadAsync relies on.
	/// </summary>
	public bool HasBufferedData() => readFlag.TryAcquire();

	public Task<int> WriteAsync(ArraySegment<byte> buffer)
	{
		DataBuffer<byte> chunk = default;
		// An empty segment completes with zero at once and leaves the buffer untouched.
		if (buffer.Count == 0)
		{
			return CompletedTasks.Zero;
		}

		if (bufferedData.IsEmpty == true)
		{
			return realChannel.WriteAsync(buffer);
		}

		// With 10 buffered bytes and a 4-byte segment, 4 bytes are copied, the buffer keeps the
		// last 6 and the task reports 4.
		int count = System.Math.Min(bufferedData.Count, buffer.Count);
		chunk = bufferedData.Slice(0, count);
		chunk.CopyTo((DataBuffer<byte>)buffer);
		bufferedData = bufferedData.Skip(count);
		return CompletedTasks.FromResult(count);
	}

	public Task<int> ReadAsync(ArraySegment<byte> buffer)
	{
		if (HasBufferedData() == false) return realChannel.ReadAsync(buffer);
		return CompletedTasks.FromResult(buffer.Count);
	}

	public Task FlushAsync() => realChannel.FlushAsync();

	private readonly IChannel realChannel;
	[Persisted]
	private DataBuffer<byte> bufferedData;
	private readonly AtomicFlag readFlag;
}
