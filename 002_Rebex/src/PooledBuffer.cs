/*
 * Wraps an array rented from the shared ArrayPool as a reusable buffer whose written data lies at
 * _array[_start .. _start + WrittenCount). Writers fill the free tail through GetFreeSegment or
 * WriteWith and then Advance, and readers take the written range through GetWrittenSegment or
 * ProcessWritten and then Consume, which moves _start forward. GetFreeSegment first shifts unread
 * data to index 0 so that the free tail is as large as possible. The array goes back to the pool
 * on Dispose, or passes to the Owned result of Detach.
 */
using System;
using System.Buffers;
using System.Threading;
using System.Threading.Tasks;


internal class PooledBuffer<T>: IDisposable
{
	public PooledBuffer(int size)
		=> _array = ArrayPool<T>.Shared.Rent(size);

	public int Capacity => _array.Length;

	public int WrittenCount
	{
		get { return _count; }
		private set { _count = value; }
	}

	public void Advance(int count)
	{
		if (count <= 0)
			return;

		// Free room is what lies past _start + WrittenCount; for example, length 16, _start 4 and
		// WrittenCount 10 allow at most 2.
		if (count > _array.Length - WrittenCount - _start)
			throw new ArgumentOutOfRangeException();

		WrittenCount += count;
	}

	public void Clear() => WrittenCount = 0;

	public void Consume(int count)
	{
		_start += count;
		WrittenCount -= count;
	}

	public void Dispose()
	{
		// Swapping in null makes a repeated Dispose, or a Dispose after Detach, skip the Return,
		// so the pool gets the array at most once.
		var tmp = Interlocked.Exchange(ref _array, null);
		if (tmp != null)
			ArrayPool<T>.Shared.Return(tmp);
	}

	public Owned<ArraySegment<T>> Detach()
	{
		var array = Interlocked.Exchange(ref _array, null);

		if (array == null)
			throw new ObjectDisposedException(nameof(array));

		return Owned.Create(array, _start, WrittenCount, ArrayPool<T>.Shared);
	}

	public void EnsureCapacity(int size)
	{
		// Rent may hand out a larger array than requested, so a later request can often be met
		// without growing.
		if (_array.Length >= size)
			return;

		var tmp = ArrayPool<T>.Shared.Rent(size);

		switch (WrittenCount)
        {
			case 0:
				break;

			default:
				// Only the unread range is copied, placing it at index 0 of the new array, which
				// is why _start is reset.
				System.Array.Copy(_array, _start, tmp, 0, WrittenCount);
				break;
		}

		_start = 0;

		ArrayPool<T>.Shared.Return(_array);

		_array = tmp;
	}

	public ArraySegment<T> GetWrittenSegment() => new ArraySegment<T>(_array, _start, WrittenCount);

	public ArraySegment<T> GetWrittenSegment(int length)
	{
		if (length > WrittenCount)
			throw new ArgumentOutOfRangeException(
				nameof(length), "Not enough items in the buffer");

		return new ArraySegment<T>(_array, _start, length);
	}

	public DataBuffer<T> GetWrittenMemory(int length)
	{
		if (length > WrittenCount)
			throw new ArgumentOutOfRangeException(
				nameof(length), "Not enough items in the buffer");

		return new DataBuffer<T>(_array, _start, length);
	}

	public ArraySegment<T> GetFreeSegment()
	{
		// Compacting first gives the free segment all the room freed by earlier Consume calls.
		UnsafeMove();

		var pos = _start + WrittenCount;

		return new ArraySegment<T>(_array, pos, _array.Length - pos);
	}

	public int ProcessWritten(SegmentReader<T> reader)
	{
		var data = GetWrittenSegment();

		// The reader returns how many items it used, and only those are consumed.
		var sum = reader(data);

		Consume(sum);

		return sum;
	}

	public async Task ProcessWrittenAsync(SegmentReaderAsync<T> reader)
	{
		var data = GetWrittenSegment();

		var sum = await reader(data).ConfigureAwait(false);

		Consume(sum);
	}

	public int WriteWith(SegmentWriter<T> writer)
	{
		var data = GetFreeSegment();

		// The writer returns how many items it filled, and Advance checks that count against the
		// free room.
		var sum = writer(data);

		Advance(sum);

		return sum;
	}

	public async Task<int> WriteWithAsync(SegmentWriterAsync<T> writer)
	{
		var data = GetFreeSegment();

		var sum = await writer(data).ConfigureAwait(false);

		Advance(sum);

		return sum;
	}

	private void UnsafeMove()
	{
		if (_start <= 0)
			return;

		// Array.Copy handles overlapping ranges within one array, so shifting data down is
		// correct.
		if (WrittenCount > 0)
			System.Array.Copy(_array, _start, _array, 0, WrittenCount);

		_start = 0;
	}

	private T[] _array;

	// Index of No.1 data in `_array`; i.e. the starting index for the data.
	private int _start;

	private int _count;
}
