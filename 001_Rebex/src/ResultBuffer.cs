using System;

/// <summary>
/// A first-in first-out byte buffer: output is appended at the end and taken from the front.
/// </summary>
internal class ResultBuffer
{
    private byte[] buffer = new byte[64];
    private int length;

    public int Length => length;

    public void Write(byte[] data, int offset, int count)
    {
        if (length + count > buffer.Length)
            Array.Resize(ref buffer, Math.Max(length + count, buffer.Length * 2));
        Buffer.BlockCopy(data, offset, buffer, length, count);
        length += count;
    }

    /// <summary>A copy of <paramref name="count"/> bytes from <paramref name="offset"/>.</summary>
    public byte[] GetBytes(int offset, int count)
    {
        if (offset < 0 || count < 0 || count > length - offset)
            throw new ArgumentOutOfRangeException("count");
        byte[] result = new byte[count];
        Buffer.BlockCopy(buffer, offset, result, 0, count);
        return result;
    }

    /// <summary>Drops the first <paramref name="count"/> bytes.</summary>
    public void Discard(int count)
    {
        if (count < 0 || count > length)
            throw new ArgumentOutOfRangeException("count");
        Buffer.BlockCopy(buffer, count, buffer, 0, length - count);
        length -= count;
    }

    /// <summary>Drops everything.</summary>
    public void Clear()
    {
        length = 0;
    }
}
