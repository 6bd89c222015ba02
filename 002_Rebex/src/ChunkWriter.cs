/// <summary>
/// Writes a payload made of a fixed leading byte, then the 32-bit value, then count bytes of the
/// buffer starting at offset, using fields set once by the constructor.
/// </summary>
internal class ChunkWriter : BinaryWriterBase
{
    private uint value;
    private byte[] buffer;
    private int offset;
    private int count;

    public ChunkWriter(uint value, byte[] buffer, int offset, int count)
    {
        this.value = value;
        this.buffer = buffer;
        this.offset = offset;
        this.count = count;
    }

    public override void WritePayload(EncodingMemoryStream stream)
    {
        BinaryWriterBase.PutByte(stream, 94);
        BinaryWriterBase.PutUInt32(stream, value);
        BinaryWriterBase.PutByteRange(stream, buffer, offset, count, false);
    }
}
