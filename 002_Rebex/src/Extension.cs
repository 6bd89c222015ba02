/*
 * Base for TLS extensions, which exist in two forms. Built from received bytes, an extension
 * stores them and its WriteAction copies them out. Built from a writer delegate and a declared
 * length, it stores no bytes and renders them on demand through the delegate. Write emits the
 * two-byte type followed by WriteAction, while ExtensionData and Materialize render delegate-based
 * extensions into bytes. Create picks the TypedExtension parser for each type so that As<T> can
 * return the typed value, and the stored handshake message type steers its choice for KeyShare.
 */
using System;
using System.Linq;

using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// The base for all extensions.
/// Typed extensions derive from <see cref="TypedExtension{TTypedExtension}"/>.
/// </summary>
internal abstract class Extension : IEquatable<Extension>
{
    private const string UNDEFINED_ERROR_MESSAGE =
        "Could not return TExtension.";

    /// <summary>
    /// Set by each constructor and returned unchanged by GetTotalLength. The two forms count it
    /// differently, as the constructors show.
    /// </summary>
    [Persisted]
    private ushort m_serializedLength;

    [Persisted]
    private DataBuffer<byte> m_extensionData;

    [Persisted]
    private ExtensionType m_extensionType;

    [Persisted]
    private AlertDescription2 m_handshakeMessageType;

    /// <summary>
    /// Writes the extension body without the type field. It is set only by the constructors,
    /// through the private WriteAction setter.
    /// </summary>
    private Action<PacketWriter> m_writeDataWithoutTypeFunc;

    protected Extension(ExtensionType extensionType, DataBuffer<byte> extensionData, AlertDescription2 handshakeMessageType)
    {
        // The lambda captures the constructor argument, so it writes exactly the bytes also stored
        // in m_extensionData.
        WriteAction = writer => PacketWriterExtensions.WriteBuffer(writer, extensionData);

        m_extensionType = extensionType;
        m_extensionData = extensionData;

        m_handshakeMessageType = handshakeMessageType;
        // Two bytes plus the data, so a six-byte body gives 8.
        m_serializedLength = (ushort)(2 + extensionData.Length);
    }

    /// <summary>
    /// Constructor allowing to dynamically create extension data.
    /// </summary>
    protected Extension(ExtensionType extensionType,
        Action<PacketWriter> writeDataWithoutTypeFunc,
        AlertDescription2 handshakeMessageType,
        ushort length) : this(extensionType, writeDataWithoutTypeFunc, length)
    {
        // The chained constructor sets CloseNotify first, and this line overrides it with the
        // caller's value.
        m_handshakeMessageType = handshakeMessageType;
    }

    protected Extension(ExtensionType extensionType,
        Action<PacketWriter> writeDataWithoutTypeFunc,
        ushort length)
    {
        if (writeDataWithoutTypeFunc == null)
            throw new ArgumentNullException(nameof(writeDataWithoutTypeFunc));

        m_extensionType = extensionType;
        WriteAction = writeDataWithoutTypeFunc;
        // A declared length of 5 gives 9. m_extensionData stays empty, which marks this extension
        // as delegate-based for ExtensionData and Materialize.
        m_serializedLength = (ushort)(4 + length); // ushort for the type, ushort for the length, then data

        m_handshakeMessageType = AlertDescription2.CloseNotify;
    }

    public ExtensionType Type => m_extensionType;

    public bool IsPredefined => TlsValueHelpers.IsKnownExtensionType(m_extensionType);

    public DataBuffer<byte> ExtensionData
    {
        get
        {
            // Stored bytes are returned first. Otherwise the delegate runs into a new PacketWriter
            // on every call, and the result is not cached.
            if (!m_extensionData.IsEmpty) return m_extensionData;

            PacketWriter writer = new PacketWriter();
            WriteAction(writer);
            return (DataBuffer<byte>)writer.ToArray();
        }
    }

    public Action<PacketWriter> WriteAction
    {
        get => m_writeDataWithoutTypeFunc;
        private set => m_writeDataWithoutTypeFunc = value;
    }

    public ushort GetTotalLength() => m_serializedLength;

    public AlertDescription2 HandshakeMessageType => m_handshakeMessageType;

    public void Write(PacketWriter packetStream)
    {
        if (packetStream == null)
            throw new ArgumentNullException(nameof(packetStream));

        // std part of the header
        WriteType(packetStream);
        // WriteType puts the type first and the body follows with no framing added here, so any
        // length prefix has to come from WriteAction.
        WriteAction(packetStream);
    }

    public void WriteType(PacketWriter packetStream) => packetStream.WriteUInt16((ushort)m_extensionType);

    #region Fluent routines
    public Extension Materialize()
    {
        // A byte-based extension is returned as is. Otherwise a new instance is built, and this
        // one stays delegate-based.
        if (!m_extensionData.IsEmpty) return this;

        PacketWriter writer = new PacketWriter();
        WriteAction(writer);

        // The factory gets the rendered bytes, which are also assigned afterwards. Its parser is
        // memoized and only runs when the value is requested, so it sees
        // the assigned bytes.
        Extension retVal = Create(m_extensionType, (DataBuffer<byte>)writer.ToArray(), m_handshakeMessageType);
        // The result's GetTotalLength comes from the raw constructor inside Create, which is two
        // plus the rendered byte count, not the declared length.
        retVal.m_extensionData = (DataBuffer<byte>)writer.ToArray();
        return retVal;
    }
    #endregion

    public TTypedExtension As<TTypedExtension>() where TTypedExtension : struct
    {
        // This succeeds only when the runtime type is TypedExtension for exactly that struct, as
        // decided by Create or a typed constructor. Any other type throws
        // InvalidOperationException.
        if (!(this is TypedExtension<TTypedExtension> typed))
            throw new InvalidOperationException(UNDEFINED_ERROR_MESSAGE);

        return typed.GetValue();
    }

    #region Boilerplate routines
    /// <summary>
    /// Compares the type and the stored bytes only. A delegate-based extension has no stored bytes
    /// until it is materialized, so its rendered content takes no part, and the handshake message
    /// type never does.
    /// </summary>
    public bool Equals(Extension other) =>
        m_extensionType == other.m_extensionType
            && m_extensionData.Equals(other.m_extensionData);

    public override bool Equals(object obj) => obj is Extension && Equals((Extension)obj);

    public override int GetHashCode()
    {
        unchecked
        {
            return (m_extensionData.GetHashCode() * 397) ^ (ushort)m_extensionType;
        }
    }

    /// <summary>
    /// Reading ExtensionData here renders a delegate-based extension just to count its bytes.
    /// </summary>
    public override string ToString() => StringFormatter.Format("{0}: data=byte[{1}]", new object[] { TlsValueHelpers.GetExtensionTypeName(Type), ExtensionData.Length });
    #endregion

    /// <summary>
    /// Chooses the parser handed to TypedExtension by type, and parsing waits until GetValue.
    /// SignatureAlgorithmsCert, OidFilters and any unlisted value share the unknown-extension
    /// factory.
    /// </summary>
    public static Extension Create(ExtensionType extensionType, DataBuffer<byte> extensionData, AlertDescription2 handshakeMessageType)
    {
        switch (extensionType)
        {
            case ExtensionType.ServerName:
                return new TypedExtension<ServerNameExtension2>(extensionType, extensionData, handshakeMessageType,
                    ServerNameExtension2.FromExtensionFactory);
            case ExtensionType.SupportedGroups:
                return new TypedExtension<NamedGroupExtension>(extensionType, extensionData, handshakeMessageType,
                    NamedGroupExtension.Parser);
            case ExtensionType.SignatureAlgorithms:
                return new TypedExtension<SignatureSchemeListExtension>(extensionType, extensionData, handshakeMessageType,
                    SignatureSchemeListExtension.Parser);
            case ExtensionType.ApplicationLayerProtocolNegotiation:
                return new TypedExtension<AlpnExtension>(extensionType, extensionData, handshakeMessageType,
                    AlpnExtension.ExtensionParser);
            case ExtensionType.CertificateAuthorities:
                return new TypedExtension<CertificateAuthoritiesExtension>(extensionType, extensionData, handshakeMessageType,
                    CertificateAuthoritiesExtension.ExtensionParser);
            case ExtensionType.Cookie:
                return new TypedExtension<CookieExtension>(extensionType, extensionData, handshakeMessageType,
                    CookieExtension.Deserializer);
            case ExtensionType.EarlyData:
                return new TypedExtension<EarlyDataIndication>(extensionType, extensionData, handshakeMessageType,
                    EarlyDataIndication.Deserializer);
            case ExtensionType.KeyShare:
                // KeyShare has three shapes. With handshake type UnexpectedMessage the client
                // parser is used. Otherwise a body of at most four bytes selects the retry parser
                // and anything longer the server parser, so a 6-byte body goes to
                // KeyShareServerExtension.
                if (handshakeMessageType == AlertDescription2.UnexpectedMessage)
                    return new TypedExtension<KeyShareClientExtension>(extensionType, extensionData, handshakeMessageType,
                        KeyShareClientExtension.Parser);
                if (extensionData.Length <= 4)
                    return new TypedExtension<KeyShareRetryExtension>(extensionType, extensionData, handshakeMessageType,
                        KeyShareRetryExtension.Parser);
                return new TypedExtension<KeyShareServerExtension>(extensionType, extensionData, handshakeMessageType,
                    KeyShareServerExtension.Parser);
            case ExtensionType.PostHandshakeAuth:
                return new TypedExtension<PostHandshakeAuthExtension>(extensionType, extensionData, handshakeMessageType,
                    PostHandshakeAuthExtension.Factory);
            case ExtensionType.PreSharedKey:
                return new TypedExtension<PreSharedKeyExtension>(extensionType, extensionData, handshakeMessageType,
                    PreSharedKeyExtension.Factory);
            case ExtensionType.PskKeyExchangeModes:
                return new TypedExtension<KeyExchangeModesExtension>(extensionType, extensionData, handshakeMessageType,
                    KeyExchangeModesExtension.ExtensionConverter);
            case ExtensionType.SupportedVersions:
                return new TypedExtension<SupportedVersionsExtension>(extensionType, extensionData, handshakeMessageType,
                    SupportedVersionsExtension.FromExtensionFactory);
            case ExtensionType.SignatureAlgorithmsCert:
            case ExtensionType.OidFilters:
            default:
                return new TypedExtension<UnknownExtensionFactory>(extensionType, extensionData, handshakeMessageType,
                    UnknownExtensionFactory.Factory);
        }
    }
}
