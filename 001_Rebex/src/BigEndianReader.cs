using System;

/// <summary>
/// Reads network byte order (big-endian) values from a segment of bytes, as the TLS
/// deserializers do. The members shared with <see cref="BigEndianWriter"/> behave the same.
/// </summary>
internal class BigEndianReader : BigEndianWriter
{
    public BigEndianReader(byte[] data)
        : base(data)
    {
    }

    private readonly int start;

    public BigEndianReader(Segment<byte> data)
        : base(data.IsNull ? new byte[0] : data.Array, data.IsNull ? 0 : data.Offset, data.Count)
    {
        start = Position;
    }

    /// <summary>Number of bytes in the data.</summary>
    public int DataLength => Length - start;

    public byte ReadUInt8() => ReadByte();

    /// <summary>Raw bytes as a segment of the underlying buffer, without a copy.</summary>
    public Segment<byte> ReadSegment(int count)
    {
        int at = Position;
        Skip(count);
        return new Segment<byte>(GetBuffer(), at, count);
    }

    public byte[] ReadByteArray(int count) => ReadBytes(count);
}
