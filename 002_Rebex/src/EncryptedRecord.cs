using System;

internal struct EncryptedRecord : IEquatable<EncryptedRecord>
{
    [Persisted]
    private Segment<byte> payload;

    public EncryptedRecord(Segment<byte> encryptedRecord)
    {
        this = default(EncryptedRecord);
        // Comparing against a null array relies on Segment's equality operator to detect a
        // missing buffer.
        if (encryptedRecord == (byte[])null)
            throw new ArgumentNullException(nameof(encryptedRecord));
        payload = encryptedRecord;
    }

    /// <summary>
    /// Always ApplicationData and Tls12: the outer header of every TLS 1.3 encrypted record
    /// carries these fixed values.
    /// </summary>
    public ContentType ContentType => ContentType.ApplicationData;

    public ProtocolVersion ProtocolVersion => ProtocolVersion.Tls12;

    /// <summary>
    /// Cast to ushort, so a payload over 65535 bytes wraps; callers keep payloads within the record
    /// limit.
    /// </summary>
    public ushort Length => (ushort)Payload.Length;

    public Segment<byte> Payload => payload;

    public bool Equals(EncryptedRecord other) => Payload.Equals(other.Payload);

    public override bool Equals(object obj)
    {
        if (obj is null) return false;
        return obj is EncryptedRecord other && Equals(other);
    }

    public override int GetHashCode() => Payload.GetHashCode();
}
