using System;

/// <summary>
/// Implements ring buffer.
/// </summary>
internal class RingBuffer
{
    /// <summary>
    /// Initializes a new instance of <see cref="RingBuffer"/> class.
    /// </summary>
    /// <param name="capacity">Size of buffer in bytes.</param>
    public RingBuffer(int capacity)
    {
        // A fixed-size byte ring. front is the read position, and tail is the number of stored
        // bytes, not an index.
        this.rawBuffer = new byte[capacity];
        this.capacity = capacity;
    }

    /// <summary>
    /// Clears the buffer.
    /// </summary>
    public void Clear()
    {
        this.front = 0;
        this.tail = 0;
    }

    /// <summary>
    /// Gets the allocated size of the buffer in bytes.
    /// </summary>
    public int Capacity
    {
        get { return this.capacity; }
    }

    /// <summary>
    /// Gets the number of bytes that can be written.
    /// </summary>
    public int FreeSpace
    {
        // Free space is capacity minus stored bytes, wherever front currently is.
        get { return this.capacity - this.tail; }
    }

    /// <summary>
    /// Gets the number of bytes that can be read.
    /// </summary>
    public int Count
    {
        get { return this.tail; }
    }

    /// <summary>
    /// Reads a preallocated size of bytes from the buffer.
    /// </summary>
    /// <param name="buffer">Destination buffer.</param>
    /// <param name="offset">Offset in <paramref name="buffer"/> to write bytes to, zero-based.</param>
    /// <param name="count">Number of bytes to read from the buffer.</param>
    /// <returns>Number of bytes successfully written to <paramref name="buffer"/>.</returns>
    public int Read(byte[] buffer, int offset, int count)
    {
        ArgumentValidator.ValidateBuffer(buffer, offset, count);
        if (count == 0) return 0;

        lock (this.syncObject)
        {
            // Returns fewer bytes than requested when the ring holds fewer. An empty ring gives 0.
            int result = count = Math.Min(count, this.tail);

            while (count > 0)
            {
                // Copies at most up to the physical end of the array, then wraps. Example:
                // capacity 8, front 6, count 4 gives 2 bytes, then front 0 and 2 more.
                int c = Math.Min(count, this.capacity - this.front);
                Array.Copy(this.rawBuffer, this.front, buffer, offset, c);
                offset += c;
                count -= c;
                this.front = (this.front + c) % this.capacity;
                this.tail -= c;
            }
            return result;
        }
    }

    /// <summary>
    /// Writes a preallocated size of bytes to the buffer.
    /// </summary>
    /// <param name="buffer">Source buffer.</param>
    /// <param name="offset">Offset in <paramref name="buffer"/> to read bytes from, zero-based.</param>
    /// <param name="count">Number of bytes to write to the buffer.</param>
    public void Write(byte[] buffer, int offset, int count)
    {
        ArgumentValidator.ValidateBuffer(buffer, offset, count);
        if (count == 0) return;

        lock (this.syncObject)
        {
            // The write is all or nothing: data that would not fit is rejected before anything is
            // copied.
            if (count > this.FreeSpace) throw new InvalidOperationException("Not enough space in the buffer.");

            // The write position is one past the last stored byte. Example: capacity 8, front 6,
            // tail 1 gives pos 7; writing 4 bytes copies 1, wraps to 0, then copies 3.
            int pos = (this.front + this.tail) % this.rawBuffer.Length;
            while (count > 0)
            {
                int c = Math.Min(count, this.capacity - pos);
                Array.Copy(buffer, offset, this.rawBuffer, pos, c);
                offset += c;
                count -= c;
                pos = (pos + c) % this.capacity;
                this.tail += c;
            }
        }
    }

    /// <summary>
    /// Reads one byte from the buffer.
    /// </summary>
    /// <returns>Unsigned byte converted to integer or -1 if buffer is empty.</returns>
    public int ReadByte()
    {
        object second = this.syncObject;

        lock (second)
        {
            if (this.tail == 0) return -1;
            byte result = this.rawBuffer[this.front];
            // Wraps front back to 0 after the last array slot.
            this.front = (this.front + 1) % this.capacity;
            this.tail--;
            return result;
        }
    }

    private readonly object syncObject = new object();
    private readonly byte[] rawBuffer;
    private readonly int capacity;
    private int front;
    private int tail;
}
