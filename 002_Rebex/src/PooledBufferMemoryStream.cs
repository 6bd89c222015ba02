/*
 * Seekable in-memory stream whose single backing array is rented from an ArrayPool. Writes and
 * SetLength go through EnsureCapacity, which rents a larger array sized by CalcBufferSize, copies
 * the old bytes into it and releases the old array through ResetBuffer. ResetBuffer zeroes an
 * array before returning it to the pool. Length and Position are tracked apart from the array
 * size, so the array is usually larger than the content, and both are capped at int.MaxValue.
 * ToArray, WriteTo and ReadByteAt read only the first Length bytes.
 */
using System;
using System.IO;

class PooledBufferMemoryStream : Stream, IBinaryContent
{
    /// <summary>
    /// Shared pool, used by the parameterless constructor and whenever a null pool is passed.
    /// </summary>
    private static readonly ArrayPool<byte> m_arrayPool =
        new ArrayPool<byte>();
    private readonly ArrayPool<byte> m_pool;
    private readonly int m_minBufferSize;
    /// <summary>
    /// Stays null until the first write or SetLength, so an empty stream holds no pooled array.
    /// </summary>
    private byte[] m_buffer;
    private long m_length;
    private int m_position;
    private bool m_isDisposed;

    #region の生成と破棄

    public PooledBufferMemoryStream()
        : this(m_arrayPool)
    {
    }

    public PooledBufferMemoryStream(ArrayPool<byte> pool)
        : this(pool, 256)
    {
    }

    /// <summary>
    /// A non-positive initialBufferSize falls back to 256, and the resulting value is the smallest
    /// array this stream ever requests.
    /// </summary>
    public PooledBufferMemoryStream(ArrayPool<byte> pool, int initialBufferSize)
    {
        m_pool = pool ?? m_arrayPool;

        m_length = 0;

        m_minBufferSize = initialBufferSize > 0
            ? initialBufferSize
            : 256;

        m_isDisposed = false;
    }

    #endregion

    #region の決定

    public virtual long Capacity
    {
        get
        {
            ThrowIfDisposed();

            return m_buffer != null ? m_buffer.Length : 0;
        }
    }

    public override bool CanRead
    {
        get
        {
            return !m_isDisposed;
        }
    }

    public override bool CanSeek
    {
        get
        {
            return !m_isDisposed;
        }
    }

    public override bool CanWrite
    {
        get
        {
            return !m_isDisposed;
        }
    }

    public override long Length
    {
        get
        {
            ThrowIfDisposed();

            return m_length;
        }
    }

    public override long Position
    {
        get
        {
            ThrowIfDisposed();

            return m_position;
        }
        set
        {
            ThrowIfDisposed();

            if (value < 0)
                throw ArgumentHelper.CreateArgumentOutOfRange("value", value, "Argument is out of range of valid values.");

            if (value > int.MaxValue)
                throw ArgumentHelper.CreateArgumentOutOfRange("value", value, "Argument is out of range of valid values.");

            m_position = (int)value;
        }
    }

    public override void Flush()
    {
        ThrowIfDisposed();
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        ThrowIfDisposed();

        // An unknown origin leaves the position unchanged. Example: with Length 100, Seek(-10,
        // End) gives 90. A result below 0 or above int.MaxValue throws and keeps the old position.
        long position = m_position;

        switch (origin)
        {
            case SeekOrigin.Begin:
                position = offset;
                break;

            case SeekOrigin.Current:
                position = m_position + offset;
                break;

            case SeekOrigin.End:
                position = m_length + offset;
                break;

            default:
                break;
        }

        if (position < 0)
            throw ArgumentHelper.CreateArgumentOutOfRange("offset", offset, "Argument is out of range of valid values.");

        if (position > int.MaxValue)
            throw ArgumentHelper.CreateArgumentOutOfRange("offset", offset, "Argument is out of range of valid values.");

        m_position = (int)position;

        return position;
    }

    /// <summary>
    /// ストリームの長さを変更します．
    /// </summary>
    /// <param name="value">新しいストリームの長さ．</param>
    /// <remarks>
    /// 1. 長さを変更する
    /// 
    /// 2. 長さに足りなければバッファを拡張する
    /// 
    /// 3. 位置を変更しない
    /// </remarks>
    public override void SetLength(long value)
    {
        ThrowIfDisposed();

        if (value < 0)
            throw ArgumentHelper.CreateArgumentOutOfRange("value", value, "Argument is out of range of valid values.");

        if (value > int.MaxValue)
            throw ArgumentHelper.CreateArgumentOutOfRange("value", value, "Argument is out of range of valid values.");

        // Shrinking only lowers m_length; the array keeps its size and the old bytes beyond the
        // new length.
        m_length = value;

        EnsureCapacity(value);
    }

    /// <summary>
    /// Returns the live pooled array, which may be null or longer than Length, without a disposal
    /// check.
    /// </summary>
    public virtual byte[] GetBuffer()
    {
        return m_buffer;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        ThrowIfDisposed();

        ArgumentValidator.EnsureBufferAndOffsetCountValid(buffer, offset, count);

        // Reading at or past Length returns 0, which Stream.Read uses to signal end of stream.
        if (m_position >= m_length)
            return 0;

        // Example: Length 10, Position 7 and count 8 give min(3, 8) = 3 bytes copied, leaving
        // Position at 10.
        var size = (int)Math.Min(m_length - m_position, count);

        Buffer.BlockCopy(
            m_buffer,
            m_position,
            buffer,
            offset,
            size);

        m_position += size;

        return size;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        ThrowIfDisposed();

        ArgumentValidator.EnsureBufferAndOffsetCountValid(buffer, offset, count);

        // Length grows only when the write ends beyond it, so overwriting bytes inside the content
        // leaves Length unchanged.
        var end = m_position + count;

        EnsureCapacity(end);

        Buffer.BlockCopy(
            buffer,
            offset,
            m_buffer,
            m_position,
            count);

        m_position = end;

        if (m_length < end)
            m_length = end;
    }

    /// <summary>
    /// Copies the first Length bytes into a new array. A stream that never allocated a buffer
    /// yields an empty array.
    /// </summary>
    public virtual byte[] ToArray()
    {
        if (m_buffer != null)
            return ArrayExtensions2.Slice(m_buffer, 0, (int)m_length).ToArray();
        else
            return new byte[0];
    }

    public void WriteTo(Stream stream)
    {
        ThrowIfDisposed();

        if (m_buffer == null)
            return;

        stream.Write(m_buffer, 0, (int)m_length);
    }

    public virtual byte ReadByteAt(long index)
    {
        ThrowIfDisposed();

        if (index < 0)
            throw ArgumentHelper.CreateArgumentOutOfRange("index", index, "Argument is out of range of valid values.");

        // Valid indices run from 0 to Length - 1, so an empty stream rejects every index.
        if (index > (m_length - 1))
            throw ArgumentHelper.CreateArgumentOutOfRange("index", index, "Argument is out of range of valid values.");

        return m_buffer[index];
    }

    public void Rewind()
    {
        // Rewind returns the buffer to the pool and empties the stream.
        ResetBuffer();

        m_length = 0;
        m_position = 0;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The array goes back to the pool before the flag is set. After that, CanRead, CanSeek
            // and CanWrite report false, and every member that calls ThrowIfDisposed throws
            // ObjectDisposedException.
            ResetBuffer();

            m_isDisposed = true;
        }

        base.Dispose(disposing);
    }

    #endregion

    #region バッファの操作

    protected virtual void ThrowIfDisposed()
    {
        if (m_isDisposed)
            throw new ObjectDisposedException("PooledBufferMemoryStream");
    }

    /// <summary>
    /// バッファ容量を確保します．
    /// </summary>
    /// <param name="capacity">申請容量．</param>
    /// <remarks>
    /// 1. 指定容量を満たすように拡張する
    /// 
    ///     申請容量が現在の容量以下であれば，拡張しない．
    ///     拡張するなら，最小バッファ容量に収まる場合は最小バッファ容量，
    ///     超えるなら各倍数のバッファ容量．
    ///     
    /// 2. 現在所持さているバッファの破棄
    /// 
    /// 3. 長さは変更しない
    /// </remarks>
    private void EnsureCapacity(long capacity)
    {
        // An array that is already big enough is kept, so the buffer never shrinks here.
        if (m_buffer != null && m_buffer.Length >= capacity)
            return;

        var newSize = CalcBufferSize(capacity);
        var newBuffer = m_pool.Request(newSize);

        if (m_buffer != null)
        {
            // The whole old array is copied, not just Length bytes, before that array is released.
            Buffer.BlockCopy(m_buffer, 0, newBuffer, 0, m_buffer.Length);

            ResetBuffer();
        }

        m_buffer = newBuffer;
    }

    /// <summary>
    /// 提示された有効バッファ容量に合う領域確保サイズを求めます．
    /// </summary>
    /// <param name="capacity">有効バッファ容量．</param>
    /// <returns>確保すべき領域サイズ．</returns>
    /// <remarks>
    /// 最小バッファ容量に収まる場合は最小バッファ容量，
    /// 超えるなら各倍数のバッファ容量を返します．
    /// </remarks>
    private int CalcBufferSize(long capacity)
    {
        // Requests up to the minimum get exactly the minimum, and larger ones round up to a power
        // of two. Example with a minimum of 256: for 300, log2 is about 8.23, the ceiling is 9,
        // and the result is 512; for 1024 the result stays 1024.
        if (capacity <= m_minBufferSize)
            return m_minBufferSize;
        else
            return (int)Math.Pow(
                2,
                Math.Ceiling(Math.Log(capacity, 2)));
    }

    /// <summary>
    /// 有効バッファの領域を解放します．
    /// </summary>
    private void ResetBuffer()
    {
        if (m_buffer == null)
            return;

        // Zeroing first means the next renter of this array sees none of this stream's bytes.
        Array.Clear(m_buffer, 0, m_buffer.Length);

        m_pool.Discard(m_buffer);

        m_buffer = null;
    }

    #endregion
}
