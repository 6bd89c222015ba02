using System;

using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Holds one of two forms: a client-side list of offered PSKs, or the index the server selected.
/// The m_offered and m_chosen flags record which form is present.
/// </summary>
internal struct PreSharedKeyExtension : IEquatable<PreSharedKeyExtension>
{
    /// <summary>
    /// Indicates whether a struct contains data or was left uninitialized.
    /// </summary>
    [Persisted]
    private bool m_initialized;

    /// <summary>
    /// List of identities offered in this extension.
    /// </summary>
    [Persisted]
    private OfferedPsks m_offeredPsks;

    /// <summary>
    /// This flag is only stored and exposed; serialization never consults it.
    /// </summary>
    [Persisted]
    private bool m_isServer;

    /// <summary>
    /// Index of the identity chosen by the server from the original list of offered identities.
    /// </summary>
    [Persisted]
    private ushort m_selectedIdentity;

    /// <summary>
    /// Indicates whether this extension carries a list of offered identities.
    /// </summary>
    [Persisted]
    private bool m_offered;

    /// <summary>
    /// Indicates whether this extension carries the index of the identity chosen by the server.
    /// </summary>
    [Persisted]
    private bool m_chosen;

    /// <summary>
    /// The factory is created once per type and lets generic extension code build this struct from
    /// a raw Extension.
    /// </summary>
    [Persisted]
    private static Func<Extension, PreSharedKeyExtension> s_factory = FromRaw;

    /// <summary>
    /// Initializes an instance of <see cref="PreSharedKeyExtension"/> for the supplied <paramref name="offeredPsks" />.
    /// </summary>
    /// <param name="offeredPsks">List of identities offered in this extension.</param>
    /// <param name="isServer">Value exposed by <see cref="IsServer"/>.</param>
    internal PreSharedKeyExtension(OfferedPsks offeredPsks, bool isServer)
        : this()
    {
        if (!offeredPsks.IsInitialized)
            throw new ArgumentException(nameof(offeredPsks));

        m_offeredPsks = offeredPsks;
        m_isServer = isServer;
        m_initialized = true;
        m_offered = true;
        // The offered and chosen flags are mutually exclusive; the constructor for the selected
        // index sets them the opposite way.
        m_chosen = false;
    }

    /// <summary>
    /// Initializes a new instance of <see cref="PreSharedKeyExtension"/> for the supplied <paramref name="offeredPsks" />. Implies <see cref="IsServer"/> is <c>false</c>.
    /// </summary>
    /// <param name="offeredPsks">List of identities offered in this extension.</param>
    internal PreSharedKeyExtension(OfferedPsks offeredPsks)
        : this(offeredPsks, false)
    { }

    /// <summary>
    /// Initializes a new instance of <see cref="PreSharedKeyExtension"/> for the supplied <paramref name="selectedIdentity" />.
    /// </summary>
    /// <param name="selectedIdentity">Index of the identity chosen by the server from the original list of offered identities.</param>
    public PreSharedKeyExtension(ushort selectedIdentity)
        : this()
    {
        m_selectedIdentity = selectedIdentity;
        m_chosen = true;
        m_initialized = true;
        m_offered = false;
    }

    /// <summary>
    /// Gets a list of identities offered by the client.
    /// </summary>
    public OfferedPsks OfferedPskList => m_offeredPsks;

    /// <summary>
    /// Gets the index of the identity chosen by the server from the original list of offered identities.
    /// </summary>
    public ushort SelectedIdentity => m_selectedIdentity;

    /// <summary>
    /// Returns <c>true</c> if this struct contains data and can be used.
    /// </summary>
    public bool HasOfferedPsks => m_initialized;

    /// <summary>
    /// Indicates whether this extension carries a list of offered identities.
    /// </summary>
    public bool IsSelected => m_offered;

    /// <summary>
    /// Indicates whether this extension carries the index of the identity chosen by the server.
    /// </summary>
    public bool IsSelectedIndex => m_chosen;

    /// <summary>
    /// Gets the flag supplied together with the offered identities.
    /// </summary>
    public bool IsServer => m_isServer;

    /// <summary>
    /// Gets a function constructing a <see cref="PreSharedKeyExtension"/> from an <see cref="Extension"/>.
    /// </summary>
    public static Func<Extension, PreSharedKeyExtension> Factory => s_factory;

    /// <summary>
    /// Calculates the size of the serialized extension.
    /// </summary>
    /// <returns>The expected size in bytes.</returns>
    public int GetExtensionLength()
    {
        // The two ushort fields are the extension type and its length. The body is either the full
        // offered list or a single two-byte index.
        return sizeof(ushort) + sizeof(ushort) + (IsSelected ? OfferedPskList.GetTotalLength() : sizeof(ushort));
    }

    /// <summary>
    /// Calculates the size of the serialized binders, or zero if no identities are offered.
    /// </summary>
    /// <returns>The expected size in bytes.</returns>
    public int GetBindersLength()
    {
        // A selected-index extension has no binders, so it reports zero bytes.
        if (!IsSelected)
            return 0;

        return OfferedPskList.GetBindersLength();
    }

    /// <summary>
    /// Equality operator.
    /// </summary>
    /// <param name="other">The second operand.</param>
    /// <returns>The result.</returns>
    public bool Equals(PreSharedKeyExtension other)
    {
        // The flags are not compared; two instances whose offered lists and selected indices are
        // equal compare equal whatever form they hold.
        return (SelectedIdentity == other.SelectedIdentity) && OfferedPskList.Equals(other.OfferedPskList);
    }

    /// <summary>
    /// Equality operator.
    /// </summary>
    /// <param name="obj">The second operand.</param>
    /// <returns>The result.</returns>
    public override bool Equals(object obj)
    {
        return (obj is PreSharedKeyExtension other) && this.Equals(other);
    }

    /// <summary>
    /// Returns an object's hash code.
    /// </summary>
    /// <returns>The result.</returns>
    public override int GetHashCode()
    {
        return (OfferedPskList.GetHashCode() * 397) ^ SelectedIdentity.GetHashCode();
    }

    public static implicit operator Extension(PreSharedKeyExtension presharedKeyExtension) => presharedKeyExtension.ToTlsExtension();

    /// <summary>
    /// Constructs a <see cref="PreSharedKeyExtension"/> from the extension.
    /// </summary>
    /// <param name="extension">The extension.</param>
    /// <returns>The constructed extension.</returns>
    public static explicit operator PreSharedKeyExtension(Extension extension) => FromRaw(extension);

    /// <summary>
    /// Constructs an <see cref="Extension"/> from this extension.
    /// </summary>
    /// <returns>The extension.</returns>
    public Extension ToTlsExtension()
    {
        // HasOfferedPsks is true for either form, so this check rejects only default structs.
        if (!HasOfferedPsks)
            ExceptionHelper.ThrowInvalidState<PreSharedKeyExtension>();

        if (IsSelected)
            return ClientHello();

        return ServerHello();
    }

    private static PreSharedKeyExtension FromRaw(Extension extension)
    {
        if (extension.Type != ExtensionType.PreSharedKey)
            throw new InvalidCastException();

        var reader = ReaderPool.Shared.Encode(extension.ExtensionData);
        try
        {
            // The leading two bytes are the body length. Anything below two cannot hold even the
            // server's selected index.
            if (reader.ReadUInt16() < sizeof(ushort))
                throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

            // The handshake-message tag decides the layout: the value used by ClientHello() means
            // an offered list, and any other value is parsed as a selected index.
            return extension.HandshakeMessageType == AlertDescription2.UnexpectedMessage
                ? ParseClientHello(reader)
                : ParseServerHello(reader);
        }
        finally
        {
            reader?.Dispose();
        }
    }

    /// <summary>
    /// Serializes the offered identities of this extension.
    /// </summary>
    /// <returns>The extension.</returns>
    private Extension ServerHello()
    {
        // The field is copied into a local so the local function writes this value, not one read
        // from the struct later.
        var selectedIdentity = m_selectedIdentity;

        void WriteExtension(PacketWriter writer)
        {
            // The body length is fixed at two bytes, the size of the index.
            writer.WriteUInt16(sizeof(ushort));
            writer.WriteUInt16(selectedIdentity);
        }

        return new TypedExtension<PreSharedKeyExtension>(ExtensionType.PreSharedKey, this, WriteExtension, AlertDescription2.ServerHello, sizeof(ushort));
    }

    /// <summary>
    /// Serializes the list of offered identities of this extension.
    /// </summary>
    /// <returns>The extension.</returns>
    private Extension ClientHello()
    {
        var offeredPskList = m_offeredPsks;
        // The size is computed once here and reused both as the written prefix and as the size
        // passed to TypedExtension.
        var extensionSize = (ushort)offeredPskList.GetTotalLength();

        void WriteExtension(PacketWriter writer)
        {
            writer.WriteUInt16(extensionSize);
            offeredPskList.Write(writer);
        }

        return new TypedExtension<PreSharedKeyExtension>(ExtensionType.PreSharedKey, this, WriteExtension, AlertDescription2.UnexpectedMessage, extensionSize);
    }

    private static PreSharedKeyExtension ParseServerHello(IBufferedReader reader)
    {
        var selectedIdentity = reader.ReadUInt16();
        // Trailing bytes after the index make the extension malformed.
        if (!ReaderExtensions.IsAtEnd(reader))
            throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

        return new PreSharedKeyExtension(selectedIdentity);
    }

    private static PreSharedKeyExtension ParseClientHello(IBufferedReader reader)
    {
        var offeredPsks = OfferedPsks.Read(reader);
        // After the offered list has been read, any leftover data is rejected.
        if (!ReaderExtensions.IsAtEnd(reader))
            throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

        return new PreSharedKeyExtension(offeredPsks);
    }
}
