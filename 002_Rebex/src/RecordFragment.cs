/*
 * Places a record's payload at an offset within a larger stream. The fragment covers Offset up to,
 * but not including, EndOffset.
 */
using System;

internal struct RecordFragment : IEquatable<RecordFragment>
{
    [Persisted]
    private int offset;

    [Persisted]
    private RecordEnvelope record;

    public RecordFragment(RecordEnvelope record, int offset)
    {
        this = default(RecordFragment);
        this.record = record;
        this.offset = offset;
    }

    public DataBuffer<byte> Payload => record.Payload;

    public RecordType2 ContentType => record.ContentType;

    public int Offset => offset;

    /// <summary>
    /// For example, offset 10 with a 5-byte payload gives EndOffset 15.
    /// </summary>
    public int EndOffset => Payload.Length + Offset;

    public RecordEnvelope Record => record;

    /// <summary>
    /// Compares payload, content type and offset. The record's protocol version is not part of
    /// equality or the hash.
    /// </summary>
    public bool Equals(RecordFragment other) =>
        Payload.Equals(other.Payload) && ContentType == other.ContentType && Offset.Equals(other.Offset);

    public override bool Equals(object obj)
    {
        if (obj is null) return false;
        return obj is RecordFragment other && Equals(other);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            return (Payload.GetHashCode() * 397 ^ (byte)ContentType) * 397 ^ Offset.GetHashCode();
        }
    }
}
