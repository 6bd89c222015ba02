using System;
using System.Buffers;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
///  Fixed size buffer - for sending datagrams, receiving data from stream, streaming files...
/// </summary>
internal class FixedSizeBuffer<T> : IDisposable
{
    private T[] _array; // do not change it by other thread within async/lock operations

    /// <summary>
    /// Offset in the <see cref="_array"/>.
    /// </summary>
    private int _offset; // only accessed from one thread

    private int _length; // do not change it by other thread within async/lock operations

    /// <summary>
    /// Constructor for new empty buffer.
    /// </summary>
    /// <param name="bufferSize">Initial buffer size.</param>
    public FixedSizeBuffer(int bufferSize)
    {
        // The pool may return a larger array, so Capacity can exceed bufferSize.
        _array = ArrayPool<T>.Shared.Rent(bufferSize);
    }

    public int Count
    {
        get => _length;
        private set => _length = value;
    }

    public int Capacity => _array.Length;

    public void Advance(int byteCount)
    {
        if (byteCount <= 0)
        {
            return;
        }

        // Free space is measured after the data, for example capacity 16, offset 4, count 8 leaves
        // 4 items.
        if (byteCount > _array.Length - Count - _offset)
        {
            throw new ArgumentOutOfRangeException();
        }

        Count += byteCount;

    }

    public void Clear() => Count = 0;
    


    /// <summary>
    /// Removes given count of items from the start of buffered data.
    /// </summary>
    /// <param name="byteCount"></param>
    public void Consume(int byteCount)
    {
        // No bounds check: the caller must not consume more than Count.
        _offset += byteCount;
        Count -= byteCount;
    }

    /// <summary>
    /// Releases buffer - all allocated memory including target array will be queued for return to memory pool.
    /// After calling this method FixedSizeBuffer instance is unusable.
    /// </summary>
    public void Dispose()
    {
        // The exchange makes a second Dispose, or Dispose after Detach, return nothing twice to
        // the pool.
        var toBeReturned = Interlocked.Exchange(ref _array, null);
        if (toBeReturned == null)
        {
            return;
        }

        ArrayPool<T>.Shared.Return(toBeReturned);
    }

    /// <summary>
    /// Detaches the underlying array together with buffered data; the array is returned to the memory pool by its new owner.
    /// Subsequent use of temp buffer is not allowed.
    /// </summary>
    /// <returns>Owned segment of received data.</returns>
    public OwnedSegment<ArraySegment<T>> Detach()
    {
        var array = Interlocked.Exchange(ref _array, null);
        if (array == null)
        {
            throw new ObjectDisposedException(nameof(array));
        }

        // Ownership of the array moves to the segment, which returns it to the shared pool.
        return OwnedSegments.Create(array, _offset, Count, ArrayPool<T>.Shared);
    }

    public void EnsureCapacity(int length)
    {
        if (length <= Capacity)
        {
            return;
        }

        // Only the live items are copied to the start of the new array, so offset resets to zero.
        var newArray = ArrayPool<T>.Shared.Rent(length);

        var oldArray = _array;
        var oldLength = _offset;
        var newLength = 0;
        var count = Count;
        Array.Copy(oldArray, oldLength, newArray, newLength, count);

        // entire buffer was moved and isn't needed anymore
        _offset = 0;

        ArrayPool<T>.Shared.Return(_array);

        _array = newArray;
    }

    /// <summary>
    /// Returs segment of internal buffer without advancing its offset.
    /// </summary>
    /// <returns>Segment of buffered data.</returns>
    public ArraySegment<T> GetSegment()
    {
        return new ArraySegment<T>(_array, _offset, Count);
    }

    public ArraySegment<T> PeekSegment(int length)
    {
        if (length > Count)
        {
            throw new ArgumentOutOfRangeException(nameof(length), "Not enough items in the buffer");
        }

        return new ArraySegment<T>(_array, _offset, length);
    }

    public Segment<T> GetWindow(int length)
    {
        if (length > Count)
        {
            throw new ArgumentOutOfRangeException(nameof(length), "Not enough items in the buffer");
        }

        return new Segment<T>(_array, _offset, length);
    }

    /// <summary>
    /// Gets currently available slot to copy datagram content - received from socket.
    /// </summary>
    /// <returns>slot to as segment of a buffer to copy memory in</returns>
    public ArraySegment<T> GetFreeSegment()
    {
        // Compacting first moves the data to index zero so the free segment covers all remaining
        // capacity.
        ShiftToZero();

        var offset = _offset + Count;
        return new ArraySegment<T>(_array, offset, _array.Length - offset);
    }

    public int ReadWith(SegmentHandler<T> consumer)
    {
        var arrSegment = GetSegment();
        var length = consumer(arrSegment);
        Consume(length);

        return length;
    }

    /// <summary>
    /// The returned task completes after Consume runs and carries any exception from consumer.
    /// </summary>
    public async Task ConsumeAsync(AsyncSegmentHandler<T> consumer)
    {
        var arrSegment = GetSegment();
        var length = await consumer(arrSegment).ConfigureAwait(false);
        Consume(length);
    }

    public int WriteWith(SegmentCallback<T> producer)
    {
        var arrSegment = GetFreeSegment();
        var length = producer(arrSegment);
        Advance(length);

        return length;
    }

    /// <summary>
    /// The free segment is taken before awaiting, so the buffer must not be read or written until
    /// this completes.
    /// </summary>
    public async Task<int> WriteAsync(AsyncSegmentCallback<T> producer)
    {
        var arrSegment = GetFreeSegment();
        var length = await producer(arrSegment).ConfigureAwait(false);
        Advance(length);

        return length;
    }

    private void ShiftToZero()
    {
        if (_offset <= 0)
        {
            return;
        }

        if (Count > 0)
        {
            Array.Copy(_array, _offset, _array, 0, Count);
        }

        _offset = 0;
    }
}
