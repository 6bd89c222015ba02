using System;

/// <summary>
/// List of PSK identities and associated PSK binders.
/// </summary>
internal struct OfferedPsks : IEquatable<OfferedPsks>
{
    public const string IdentitiesBindersLengthMismatch = "Identities and binders should have same length.";

    /// <summary>
    /// List of PSK identities offered in this package.
    /// </summary>
    [Persisted]
    private DataBuffer<IdentityEntry> m_identities;

    /// <summary>
    /// List of PSK binders, one for each offered PSK identity.
    /// </summary>
    [Persisted]
    private DataBuffer<PskBinder> m_binders;

    /// <summary>
    /// Indicates whether the package contains data.
    /// </summary>
    [Persisted]
    private bool m_initialized;

    /// <summary>
    /// Initializes an instance of <see cref="OfferedPsks" />.
    /// </summary>
    /// <param name="identities">List of PSK identities offered in this package.</param>
    /// <param name="binders">List of PSK binders, one for each offered PSK identity.</param>
    public OfferedPsks(DataBuffer<IdentityEntry> identities, DataBuffer<PskBinder> binders)
        : this()
    {
        // Identities and binders are validated separately before their lengths are compared, so a
        // default buffer never reaches the length check.
        if (identities.IsDefault || identities.Any(identity => !identity.IsIdentitySet)) throw new ArgumentException(nameof(identities));
        if (binders.IsDefault || binders.Any(binder => !binder.IsValid)) throw new ArgumentException(nameof(binders));
        // Binders pair with identities by position, so a count mismatch would leave an identity
        // without a binder to verify.
        if (identities.Length != binders.Length) throw new ArgumentException(IdentitiesBindersLengthMismatch);

        m_identities = identities;
        m_binders = binders;
        // Set last, so a constructor that throws never leaves a struct reporting itself as
        // initialized.
        m_initialized = true;
    }

    /// <summary>
    /// List of PSK identities offered in this package.
    /// </summary>
    public DataBuffer<IdentityEntry> Identities => m_identities;

    /// <summary>
    /// List of PSK binders, one for each offered PSK identity.
    /// </summary>
    public DataBuffer<PskBinder> Binders => m_binders;

    /// <summary>
    /// Indicates whether the struct contains data (and can be benignly used), or was spuriously left uninitialized.
    /// </summary>
    public bool IsInitialized => m_initialized;

    /// <summary>
    /// Compares this instance with another one.
    /// </summary>
    /// <param name="other">The other instance.</param>
    /// <returns>The result of comparison.</returns>
    public bool Equals(OfferedPsks other) => Identities.Equals(other.Identities) && Binders.Equals(other.Binders);

    /// <summary>
    /// Compares this instance with another object.
    /// </summary>
    /// <param name="obj">The other object.</param>
    /// <returns>The result of comparison.</returns>
    public override bool Equals(object obj) => (obj is OfferedPsks other) && Equals(other);

    /// <summary>
    /// Gets a hash code of this instance.
    /// </summary>
    /// <returns>The hash code.</returns>
    public override int GetHashCode() => Identities.GetHashCode() * 397 ^ Binders.GetHashCode();

    /// <summary>
    /// Calculates the length in bytes of this instance of <see cref="OfferedPsks"/> once serialized.
    /// </summary>
    /// <returns>The size in bytes.</returns>
    public int GetTotalLength()
    {
        EnsureInitialized();
        // Each list carries a two-byte length prefix; for example, one 7-byte identity and one
        // 33-byte binder give 2 + 7 + 2 + 33 = 44 bytes.
        return sizeof(ushort) + IdentitiesSize() + sizeof(ushort) + BindersSize();
    }

    /// <summary>
    /// Serializes the current instance of <see cref="OfferedPsks" /> to the given <see cref="PacketWriter" /> instance.
    /// </summary>
    /// <param name="stream">The output <see cref="PacketWriter" />.</param>
    public void Write(PacketWriter stream)
    {
        if (stream == null) throw new ArgumentNullException(nameof(stream));
        EnsureInitialized();
        
        WriteIdentities(stream);
        // The binders are written after the identities with their own prefix, matching the order
        // in which Read consumes them.
        stream.WriteUInt16(BindersSize());
        m_binders.ForEach(binder => binder.Write(stream));
    }

    /// <summary>
    /// Parses an instance of <see cref="OfferedPsks" /> from a given bunch of data.
    /// </summary>
    /// <param name="bigEndianDataReader">The data to parse from.</param>
    /// <returns>The parsed <see cref="OfferedPsks"/></returns>
    public static OfferedPsks Read(IBufferedReader bigEndianDataReader)
    {
        if (bigEndianDataReader == null) throw new ArgumentNullException(nameof(bigEndianDataReader));

        var identitiesLength = bigEndianDataReader.ReadUInt16();
        // Seven bytes is the smallest identities block this reader accepts; anything shorter is
        // rejected before the list is parsed.
        if (identitiesLength < 7) throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

        var identities = ReaderExtensions.ReadExtensionList<IdentityEntry>(bigEndianDataReader, IdentityEntry.ReadFrom, identitiesLength);

        var bindersLength = bigEndianDataReader.ReadUInt16();
        // Thirty-three bytes is one length byte plus the 32-byte minimum binder that PskBinder
        // enforces.
        if (bindersLength < 33) throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

        var binders = ReaderExtensions.ReadExtensionList<PskBinder>(bigEndianDataReader, PskBinder.Read, bindersLength);
        // The constructor repeats the count check, so a parsed list with unequal identity and
        // binder counts throws ArgumentException, not a decode error.
        return new OfferedPsks(identities, binders);
    }

    /// <summary>
    /// Calculates the length in bytes of the serialized binders including their length prefix.
    /// </summary>
    /// <returns>The size in bytes.</returns>
    public int GetBindersLength() => sizeof(ushort) + BindersSize();

    private void WriteIdentities(PacketWriter stream)
    {
        stream.WriteUInt16(IdentitiesSize());
        m_identities.ForEach(identity => identity.WriteTo(stream));
    }

    private void EnsureInitialized()
    {
        if (!IsInitialized)
            ExceptionHelper.ThrowInvalidState<OfferedPsks>();
    }

    private ushort BindersSize()
    {
        // The sum is cast to ushort without a range check, so a total above 65535 wraps and the
        // written prefix no longer matches the data.
        return (ushort)m_binders.Sum(binder => binder.GetLength());
    }

    private ushort IdentitiesSize()
    {
        // The same unchecked cast to ushort applies here as for the binders.
        return (ushort)m_identities.Sum(identity => identity.GetSize());
    }
}
