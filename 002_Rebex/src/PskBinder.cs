using System;

/// <summary>
/// Represents a single PSK binder value.
/// </summary>
internal struct PskBinder : IEquatable<PskBinder>
{
    /// <summary>
    /// Indicates whether a struct contains data or was left uninitialized.
    /// </summary>
    [Persisted]
    private bool m_isValid;

    /// <summary>
    /// The binder value.
    /// </summary>
    [Persisted]
    private DataBuffer<byte> m_value;

    /// <summary>
    /// Initializes an instance of <see cref="PskBinder"/>.
    /// </summary>
    /// <param name="value">The binder value, 32 to 255 bytes long.</param>
    public PskBinder(DataBuffer<byte> value)
        : this()
    {
        // Binders must be between 32 and 255 bytes. The upper bound keeps the length within the
        // single prefix byte written by Write.
        if (value.IsDefault || value.Length < 32 || value.Length > byte.MaxValue)
            throw new ArgumentException(nameof(value));

        m_value = value;
        m_isValid = true;
    }

    /// <summary>
    /// Gets the binder value.
    /// </summary>
    public DataBuffer<byte> Value => m_value;

    /// <summary>
    /// Indicates whether the struct contains data and can be used.
    /// </summary>
    public bool IsValid => m_isValid;

    /// <summary>
    /// Equality and hashing use only the value; the validity flag is ignored, so two default
    /// binders compare equal.
    /// </summary>
    public bool Equals(PskBinder other) => Value.Equals(other.Value);

    public override bool Equals(object obj) => (obj is PskBinder other) && Equals(other);

    public override int GetHashCode() => Value.GetHashCode();

    /// <summary>
    /// Calculates the size of the struct once written using <see cref="Write"/>.
    /// </summary>
    /// <returns>The size in bytes.</returns>
    public int GetLength()
    {
        EnsureInitialized();
        // The extra byte is the length prefix; for example, a 32-byte binder takes 33 bytes.
        return sizeof(byte) + Value.Length;
    }

    /// <summary>
    /// Writes the contents of this struct to the supplied <see cref="PacketWriter"/>.
    /// </summary>
    /// <param name="packetStream">The stream to write to.</param>
    public void Write(PacketWriter packetStream)
    {
        if (packetStream == null) throw new ArgumentNullException(nameof(packetStream));
        EnsureInitialized();

        // The cast cannot truncate, because the constructor limits the length to 255.
        packetStream.WriteByte((byte)m_value.Length);
        PacketWriterExtensions.WriteBuffer(packetStream, m_value);
    }

    /// <summary>
    /// Parses an instance of <see cref="PskBinder"/> from the supplied reader.
    /// </summary>
    /// <param name="bigEndianDataReader">The data to parse from.</param>
    /// <returns>The parsed <see cref="PskBinder"/>.</returns>
    public static PskBinder Read(IBufferedReader bigEndianDataReader)
    {
        if (bigEndianDataReader == null) throw new ArgumentNullException(nameof(bigEndianDataReader));

        var length = bigEndianDataReader.ReadByte();
        // A declared length below 32 makes the constructor throw ArgumentException, not a decode
        // error.
        return new PskBinder(bigEndianDataReader.ReadBytes(length));
    }

    private void EnsureInitialized()
    {
        if (!IsValid)
            ExceptionHelper.ThrowInvalidState<PskBinder>();
    }
}
