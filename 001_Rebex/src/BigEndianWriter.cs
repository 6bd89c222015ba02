global using PacketWriter = BigEndianWriter;

using System;
using System.IO;
using System.Text;

/// <summary>
/// A growable byte buffer for SSH and TLS packets. Values are read and written at
/// <see cref="Position"/> in network byte order (big-endian), except the WriteWord, WriteDWord and
/// ReadDWord members, which serve the little-endian Windows key blobs. <see cref="Length"/> is the
/// end of the data; reads never pass it, writes extend it.
/// </summary>
internal class BigEndianWriter : IDisposable
{
    private byte[] buffer;

    // Read/write position and end of data (reset by the buffer pools).
    internal int position;
    internal int end;

    private Encoding encoding = Encoding.UTF8;

    public BigEndianWriter()
        : this(256)
    {
    }

    public BigEndianWriter(int capacity)
    {
        buffer = new byte[capacity];
    }

    /// <summary>Wraps the array: its whole content is the data, the position is at its start.</summary>
    public BigEndianWriter(byte[] data)
    {
        if (data == null)
            throw new ArgumentNullException("data");

        buffer = data;
        end = data.Length;
    }

    /// <summary>Wraps the first <paramref name="count"/> bytes of the array as the data.</summary>
    public BigEndianWriter(byte[] data, int count)
        : this(data, 0, count)
    {
    }

    /// <summary>Reads and writes in the segment's range of its array.</summary>
    public BigEndianWriter(Segment<byte> data)
        : this(data.IsNull ? new byte[0] : data.Array, data.IsNull ? 0 : data.Offset, data.Count)
    {
    }

    public BigEndianWriter(byte[] data, int offset, int count)
    {
        if (data == null)
            throw new ArgumentNullException("data");
        if (offset < 0 || count < 0 || count > data.Length - offset)
            throw new ArgumentOutOfRangeException("offset");

        buffer = data;
        position = offset;
        end = offset + count;
    }

    public Encoding Encoding
    {
        get { return encoding; }
        set { encoding = value ?? Encoding.UTF8; }
    }

    public int Position
    {
        get { return position; }
        set
        {
            if (value < 0 || value > end)
                throw new ArgumentOutOfRangeException("value");
            position = value;
        }
    }

    public int BytesCapturedSoFar
    {
        get { return Position; }
        set { Position = value; }
    }

    public int Length
    {
        get { return end; }
        set
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException("value");
            EnsureCapacity(value);
            end = value;
            if (position > end)
                position = end;
        }
    }

    public int Capacity => buffer.Length;

    public int RequiredCapacity
    {
        set { EnsureCapacity(value); }
    }

    /// <summary>Number of bytes left to read.</summary>
    public int Remaining => end - position;

    public byte[] GetBuffer() => buffer;

    /// <summary>The byte at <paramref name="index"/> of the buffer, which must lie before <see cref="Length"/>.</summary>
    public byte this[int index]
    {
        get
        {
            if (index < 0 || index >= end)
                throw new ArgumentOutOfRangeException("index");
            return buffer[index];
        }
    }

    public void EnsureCapacity(int capacity)
    {
        if (capacity <= buffer.Length)
            return;

        int size = Math.Max(capacity, buffer.Length * 2);
        byte[] grown = new byte[size];
        Buffer.BlockCopy(buffer, 0, grown, 0, buffer.Length);
        buffer = grown;
    }

    public void Clear()
    {
        position = 0;
        end = 0;
    }

    public void Reset() => Clear();

    /// <summary>Drops the first <paramref name="count"/> bytes and moves the rest to the front.</summary>
    public void Discard(int count)
    {
        if (count < 0 || count > end)
            throw new ArgumentOutOfRangeException("count");

        Buffer.BlockCopy(buffer, count, buffer, 0, end - count);
        end -= count;
        position = Math.Max(0, position - count);
    }

    public byte[] ToArray()
    {
        byte[] result = new byte[end];
        Buffer.BlockCopy(buffer, 0, result, 0, end);
        return result;
    }

    public byte[] ToByteArray() => ToArray();

    public Segment<byte> ToSegment() => new Segment<byte>(buffer, 0, end);

    /// <summary>Writes the packet (its type byte and payload) at the position.</summary>
    public void WritePacket(Rebex.Net.Protocols.Ssh.IPacketWritable packet)
    {
        if (packet == null)
            throw new ArgumentNullException("packet");
        packet.Write(this);
    }

    public virtual void Dispose()
    {
    }

    // ---- writing ----

    private int Reserve(int count)
    {
        int at = position;
        EnsureCapacity(at + count);
        position = at + count;
        if (position > end)
            end = position;
        return at;
    }

    public void WriteByte(byte value)
    {
        buffer[Reserve(1)] = value;
    }

    public void WriteByte(int value) => WriteByte((byte)value);

    public void WriteUInt8(byte value) => WriteByte(value);

    public void WriteBool(bool value) => WriteByte(value ? (byte)1 : (byte)0);

    public void WriteBoolean(bool value) => WriteBool(value);

    public void WriteUInt16(ushort value)
    {
        int at = Reserve(2);
        buffer[at] = (byte)(value >> 8);
        buffer[at + 1] = (byte)value;
    }

    public void WriteUInt16(int value) => WriteUInt16((ushort)value);

    public void WriteUInt24(int value)
    {
        int at = Reserve(3);
        buffer[at] = (byte)(value >> 16);
        buffer[at + 1] = (byte)(value >> 8);
        buffer[at + 2] = (byte)value;
    }

    public void WriteInt32(int value) => WriteUInt32((uint)value);

    public void WriteUInt32(uint value)
    {
        int at = Reserve(4);
        buffer[at] = (byte)(value >> 24);
        buffer[at + 1] = (byte)(value >> 16);
        buffer[at + 2] = (byte)(value >> 8);
        buffer[at + 3] = (byte)value;
    }

    public void WriteUInt64(ulong value)
    {
        WriteUInt32((uint)(value >> 32));
        WriteUInt32((uint)value);
    }

    public void WriteInt64(long value) => WriteUInt64((ulong)value);

    /// <summary>Little-endian 16-bit value (Windows key blobs).</summary>
    public void WriteWord(int value)
    {
        int at = Reserve(2);
        buffer[at] = (byte)value;
        buffer[at + 1] = (byte)(value >> 8);
    }

    /// <summary>Little-endian 32-bit value (Windows key blobs).</summary>
    public void WriteDWord(int value)
    {
        int at = Reserve(4);
        buffer[at] = (byte)value;
        buffer[at + 1] = (byte)(value >> 8);
        buffer[at + 2] = (byte)(value >> 16);
        buffer[at + 3] = (byte)(value >> 24);
    }

    /// <summary>Raw bytes, no length.</summary>
    public void WriteBytes(byte[] data)
    {
        if (data == null)
            throw new ArgumentNullException("data");
        WriteBytes(data, 0, data.Length);
    }

    public void WriteBytes(byte[] data, int offset, int count)
    {
        if (count == 0)
            return;
        int at = Reserve(count);
        Buffer.BlockCopy(data, offset, buffer, at, count);
    }

    public void WriteBytes(Segment<byte> data)
    {
        if (!data.IsEmpty)
            WriteBytes(data.Array, data.Offset, data.Count);
    }

    public void Write(byte[] data) => WriteBytes(data);

    public void Write(byte[] data, int offset, int count) => WriteBytes(data, offset, count);

    public void Write(Segment<byte> data) => WriteBytes(data);

    /// <summary>Writes <paramref name="count"/> bytes of <paramref name="value"/>.</summary>
    public void WriteRepeated(int value, int count)
    {
        int at = Reserve(count);
        for (int i = 0; i < count; i++)
            buffer[at + i] = (byte)value;
    }

    public void WriteZeros(int count) => WriteRepeated(0, count);

    /// <summary>Moves the position on, leaving the bytes as they are (zero in a new buffer).</summary>
    public void Advance(int count) => Reserve(count);

    /// <summary>SSH string: a 32-bit length and the bytes.</summary>
    public void WriteString(byte[] data)
    {
        if (data == null)
            data = new byte[0];
        WriteString(data, 0, data.Length);
    }

    public void WriteString(byte[] data, int offset, int count)
    {
        WriteInt32(count);
        WriteBytes(data, offset, count);
    }

    public void WriteString(string value) => WriteString(encoding.GetBytes(value ?? ""));

    public void WriteBinaryString(byte[] data) => WriteString(data);

    public void WriteBinary(byte[] data) => WriteString(data);

    public void WriteSshString(byte[] data) => WriteString(data);

    /// <summary>SSH name-list: the names joined by commas, as a string.</summary>
    public void WriteStringList(string[] values) => WriteString(values == null ? "" : string.Join(",", values));

    /// <summary>
    /// SSH mpint of a positive big-endian magnitude: leading zeros dropped, and a zero byte put
    /// in front when the high bit is set, so the value is not read as negative.
    /// </summary>
    public void WriteMpint(byte[] value)
    {
        if (value == null)
            value = new byte[0];

        int start = 0;
        while (start < value.Length && value[start] == 0)
            start++;

        int count = value.Length - start;
        if (count > 0 && (value[start] & 0x80) != 0)
        {
            WriteInt32(count + 1);
            WriteByte(0);
        }
        else
        {
            WriteInt32(count);
        }
        WriteBytes(value, start, count);
    }

    public void WriteMpInt(byte[] value) => WriteMpint(value);

    // ---- reading ----

    private int Take(int count)
    {
        if (count < 0 || count > end - position)
            throw new EndOfStreamException("Unexpected end of packet.");
        int at = position;
        position += count;
        return at;
    }

    public void Skip(int count) => Take(count);

    public void SkipString() => Skip(ReadInt32());

    /// <summary>Skips <paramref name="count"/> bytes that must all be zero.</summary>
    public void SkipZeros(int count, Func<Exception> error)
    {
        int at = Take(count);
        for (int i = 0; i < count; i++)
        {
            if (buffer[at + i] != 0)
                throw error();
        }
    }

    public byte ReadByte() => buffer[Take(1)];

    public bool ReadBool() => ReadByte() != 0;

    public ushort ReadUInt16()
    {
        int at = Take(2);
        return (ushort)(buffer[at] << 8 | buffer[at + 1]);
    }

    public uint ReadUInt32()
    {
        int at = Take(4);
        return (uint)(buffer[at] << 24 | buffer[at + 1] << 16 | buffer[at + 2] << 8 | buffer[at + 3]);
    }

    public int ReadInt32() => (int)ReadUInt32();

    public ulong ReadUInt64() => (ulong)ReadUInt32() << 32 | ReadUInt32();

    public long ReadInt64() => (long)ReadUInt64();

    /// <summary>Little-endian 32-bit value (Windows key blobs).</summary>
    public int ReadDWord()
    {
        int at = Take(4);
        return buffer[at] | buffer[at + 1] << 8 | buffer[at + 2] << 16 | buffer[at + 3] << 24;
    }

    /// <summary>Raw bytes, no length.</summary>
    public byte[] ReadBytes(int count)
    {
        int at = Take(count);
        byte[] result = new byte[count];
        Buffer.BlockCopy(buffer, at, result, 0, count);
        return result;
    }

    public int Read(byte[] target, int offset, int count)
    {
        int at = Take(count);
        Buffer.BlockCopy(buffer, at, target, offset, count);
        return count;
    }

    /// <summary>SSH string as bytes: a 32-bit length and the bytes.</summary>
    public byte[] ReadBytes() => ReadBytes(ReadLength());

    public byte[] ReadBinaryString() => ReadBytes();

    public byte[] ReadSshString() => ReadBytes();

    /// <summary>SSH mpint, as its two's complement bytes.</summary>
    public byte[] ReadMpint() => ReadBytes();

    private int ReadLength()
    {
        uint length = ReadUInt32();
        if (length > (uint)(end - position))
            throw new EndOfStreamException("Unexpected end of packet.");
        return (int)length;
    }

    public string ReadString()
    {
        int count = ReadLength();
        return encoding.GetString(buffer, Take(count), count);
    }

    public string ReadText() => ReadString();

    public string ReadUtf8String()
    {
        int count = ReadLength();
        return Encoding.UTF8.GetString(buffer, Take(count), count);
    }

    /// <summary>SSH name-list: a string of comma-separated names; empty gives no names.</summary>
    public string[] ReadStringList()
    {
        string list = ReadString();
        return list.Length == 0 ? new string[0] : list.Split(',');
    }
}
