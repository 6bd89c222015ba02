/*
 * Holds one plaintext record: a content type, a protocol version and a payload buffer, compared by
 * value. The content type is validated when the record is built.
 */
using System;

internal struct RecordEnvelope : IEquatable<RecordEnvelope>
{
    [Persisted]
    private RecordType2 contentType;

    [Persisted]
    private ProtocolVersion protocolVersion;

    [Persisted]
    private DataBuffer<byte> payload;

    public RecordEnvelope(RecordType2 contentType, DataBuffer<byte> payload, ProtocolVersion protocolVersion)
    {
        this = default(RecordEnvelope);
        // The check runs before any field is set, so an invalid type throws before the record is
        // built.
        TlsValueHelpers.ValidateContentType(contentType);
        this.contentType = contentType;
        this.payload = payload;
        this.protocolVersion = protocolVersion;
    }

    public RecordType2 ContentType => contentType;

    public ProtocolVersion ProtocolVersion => protocolVersion;

    /// <summary>
    /// The cast keeps only the low 16 bits: a 65,536-byte payload reports 0.
    /// </summary>
    public ushort Length => (ushort)Payload.Length;

    public DataBuffer<byte> Payload => payload;

    public bool Equals(RecordEnvelope other) =>
        ContentType == other.ContentType && ProtocolVersion == other.ProtocolVersion && Payload.Equals(other.Payload);

    public override bool Equals(object obj)
    {
        if (obj is null) return false;
        return obj is RecordEnvelope other && Equals(other);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            // All three fields mix into the hash, which matches the fields Equals compares.
            return ((byte)ContentType * 397 ^ (ushort)ProtocolVersion) * 397 ^ Payload.GetHashCode();
        }
    }
}
