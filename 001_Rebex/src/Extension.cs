using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Specifies the storage format for TLS Extension contents, including raw <see cref="Data"/> and a
/// strongly typed value (see <see cref="TypedExtension{TExtension}"/>).
/// </summary>
internal abstract class Extension : IEquatable<Extension>
{
    private const string UnsupportedTypeExceptionMessage = "Could not return TExtension.";

    /// <summary>
    /// The constructors do not use one meaning: the raw form stores 2 plus the data length, the
    /// writer form stores 4 plus the given length.
    /// </summary>
    [Sensitive] private readonly ushort extensionLength;

    /// <summary>
    /// Non-readonly so that Materialize can set it on the copy it creates.
    /// </summary>
    [Sensitive] private Segment<byte> extensionData;

    [Sensitive] private readonly ExtensionType extensionType;

    [Sensitive] private readonly HandshakeType handshakeMessageType;

    private Action<BigEndianWriter> writeDataWithoutType;

    /// <summary>Internally initializes the <see cref="Extension"/>.</summary>
    /// <param name="extensionType">
    /// The <see cref="ExtensionType"/> used to distinguish this <see cref="Extension"/> and to allow for its correct
    /// deserialization.
    /// </param>
    /// <param name="extensionData">
    /// The data to be stored within this <see cref="Extension"/> used during its further deserialization.
    /// </param>
    /// <param name="handshakeMessageType">
    /// Context for "KeyShare" extension.
    /// </param>
    protected Extension(ExtensionType extensionType, Segment<byte> extensionData, HandshakeType handshakeMessageType)
    {
        this.extensionData = extensionData;
        // The lambda captures the constructor parameter, so writing always emits the original
        // bytes.
        WriteAction = streamToWrite => PacketWriteExtensions.WriteSegments(streamToWrite, extensionData);

        this.extensionType = extensionType;
        this.handshakeMessageType = handshakeMessageType;
        extensionLength = (ushort)(2 + extensionData.Length); // uInt16Type + data bytes;
    }

    /// <summary>Internally initializes the <see cref="Extension"/>.</summary>
    /// <param name="extensionType">
    /// The <see cref="ExtensionType"/> used to distinguish this <see cref="Extension"/> and to allow for its correct
    /// deserialization.
    /// </param>
    /// <param name="writeDataWithoutTypeAction">
    /// Delegate to a method writing the content of "Extension Data" to an arbitrary <see cref="BigEndianWriter"/>.
    /// </param>
    /// <param name="handshakeMessageType">
    /// Context for "KeyShare" extension.
    /// </param>
    /// <param name="extensionLength">
    /// The length of the <see cref="Extension"/> stored as a value so that it doesn't have to be evaluated by running
    /// <paramref name="writeDataWithoutTypeAction"/> which can take some time.
    /// </param>
    protected Extension(ExtensionType extensionType, Action<BigEndianWriter> writeDataWithoutTypeAction, HandshakeType handshakeMessageType, ushort extensionLength)
        : this(extensionType, writeDataWithoutTypeAction, extensionLength)
    {
        // Set after the chained constructor, which defaults the handshake type to None.
        this.handshakeMessageType = handshakeMessageType;
    }

    /// <summary>Internally initializes the <see cref="Extension"/>.</summary>
    /// <param name="extensionType">
    /// The <see cref="ExtensionType"/> used to distinguish this <see cref="Extension"/> and to allow for its correct
    /// deserialization.
    /// </param>
    /// <param name="writeDataWithoutTypeAction">
    /// Delegate to a method writing the content of "Extension Data" to an arbitrary <see cref="BigEndianWriter"/>.
    /// </param>
    /// <param name="extensionLength">
    /// The length of the <see cref="Extension"/> stored as a value so that it doesn't have to be evaluated by running
    /// <paramref name="writeDataWithoutTypeAction"/> which can take some time.
    /// </param>
    protected Extension(ExtensionType extensionType, Action<BigEndianWriter> writeDataWithoutTypeAction, ushort extensionLength)
    {
        // A null writer would fail only later, when the extension is written or Data is read, so
        // it is rejected here.
        if (writeDataWithoutTypeAction == null) throw new ArgumentNullException("writeDataWithoutTypeFunc");

        this.extensionType = extensionType;
        WriteAction = writeDataWithoutTypeAction;
        // Example: a body length of 6 is stored as 10.
        this.extensionLength = (ushort)(4 + extensionLength); // NOTE: Sum of two UInt16 values (both 2 bytes) related to "Extension" class members, i.e. "uInt16Type" + "uInt16Length" + "bytes"
        handshakeMessageType = HandshakeType.None;
    }

    /// <summary>Gets the <see cref="ExtensionType"/> that uniquely identifies the <see cref="Extension"/>.</summary>
    public ExtensionType Type => extensionType;

    /// <summary>Indicates whether <see cref="Type"/> represents a supported <see cref="ExtensionType"/> or not.</summary>
    public bool IsRecognized => TlsHelpers.IsSupportedExtension(extensionType);

    /// <summary>Gets extension actual data as a <see cref="Segment{T}"/> of bytes.</summary>
    public Segment<byte> Data
    {
        get
        {
            // Stored bytes are returned directly; otherwise the body is rebuilt by running the
            // writer on every read.
            if (!extensionData.IsEmpty) return extensionData;

            var buffer = new BigEndianWriter();

            WriteAction(buffer); // NOTE: Type is written outside of this delegate.

            return (Segment<byte>)buffer.ToArray();
        }
    }

    public Action<BigEndianWriter> WriteAction
    {
        get => writeDataWithoutType;
        private set => writeDataWithoutType = value;
    }

    public ushort GetLength() => extensionLength;

    /// <summary>Gets the <see cref="HandshakeType"/> the extension is sent in.</summary>
    public HandshakeType HandshakeType => handshakeMessageType;

    /// <summary>
    /// The type is written first, then the writer output, which begins with the body length for the
    /// typed extensions in these files.
    /// </summary>
    public void WriteTo(BigEndianWriter streamToWrite) { if (streamToWrite == null) throw new ArgumentNullException("packetStream");
        WriteType(streamToWrite);
        WriteAction(streamToWrite);
    }

    public void WriteType(BigEndianWriter streamToWrite) => streamToWrite.WriteUInt16((ushort)extensionType);

    /// <summary>Wraps this not fully stored <see cref="Extension"/> into a storing type.</summary>
    public Extension Materialize()
    {
        // Do not re-evaluate an already stored extension.
        if (!extensionData.IsEmpty) return this;

        var writeableOutputBuffer = new BigEndianWriter();
        WriteAction(writeableOutputBuffer);

        // This passes the written data, so the parser and length are chosen as for the stored
        // form.
        var storedData = (Segment<byte>)writeableOutputBuffer.ToArray();
        var storedExtension = Create(extensionType, storedData, handshakeMessageType);
        storedExtension.extensionData = storedData;
        return storedExtension;
    }

    /// <summary>
    /// Only type and stored bytes are compared, so two writer-based extensions with empty stored
    /// data are equal whatever they would write.
    /// </summary>
    public bool Equals(Extension other) => extensionType == other.extensionType && extensionData.Equals(other.extensionData);

    /// <summary>
    /// Succeeds only when the runtime type is exactly TypedExtension of TExtension, otherwise it
    /// throws.
    /// </summary>
    public TExtension As<TExtension>() where TExtension : struct
    {
        if (!(this is TypedExtension<TExtension> typedExtension)) throw new InvalidOperationException(UnsupportedTypeExceptionMessage);

        return typedExtension.GetValue();
    }

    public override bool Equals(object obj) => obj is Extension other && Equals(other);

    public override int GetHashCode() => extensionData.GetHashCode() * 397 ^ (ushort)extensionType;

    /// <summary>
    /// Data may run the writer to produce the length that is shown.
    /// </summary>
    public override string ToString() => StringFormatter.Format("{0}: data=byte[{1}]", new object[] { TlsHelpers.GetExtensionName(Type), Data.Length });

    public static Extension Create(ExtensionType extensionType, Segment<byte> extensionData, HandshakeType handshakeMessageType)
    {
        switch (extensionType)
        {
            case ExtensionType.ServerName:
                return new TypedExtension<ServerNameExtension>(extensionType, extensionData, handshakeMessageType, ServerNameExtension.RawParser);
            case ExtensionType.SupportedGroups:
                return new TypedExtension<NamedGroupsExtension>(extensionType, extensionData, handshakeMessageType, NamedGroupsExtension.Parser);
            case ExtensionType.SignatureAlgorithms:
                return new TypedExtension<SignatureSchemeListExtension>(extensionType, extensionData, handshakeMessageType, SignatureSchemeListExtension.Parser);
            case ExtensionType.ApplicationLayerProtocolNegotiation:
                return new TypedExtension<AppLayerProtocolNegotiationExtension>(extensionType, extensionData, handshakeMessageType, AppLayerProtocolNegotiationExtension.ExtensionFactory);
            case ExtensionType.PreSharedKey:
                return new TypedExtension<PreSharedKeyExtension>(extensionType, extensionData, handshakeMessageType, PreSharedKeyExtension.PskParser);
            case ExtensionType.EarlyData:
                return new TypedExtension<EarlyDataIndication>(extensionType, extensionData, handshakeMessageType, EarlyDataIndication.Deserializer);
            case ExtensionType.SupportedVersions:
                return new TypedExtension<SupportedVersionsExtension>(extensionType, extensionData, handshakeMessageType, SupportedVersionsExtension.RawParser);
            case ExtensionType.Cookie:
                return new TypedExtension<CookieExtension>(extensionType, extensionData, handshakeMessageType, CookieExtension.Deserializer);
            case ExtensionType.PskKeyExchangeModes:
                return new TypedExtension<PskKeyExchangeModesExtension>(extensionType, extensionData, handshakeMessageType, PskKeyExchangeModesExtension.Parser);
            case ExtensionType.CertificateAuthorities:
                return new TypedExtension<CertificateAuthoritiesExtension>(extensionType, extensionData, handshakeMessageType, CertificateAuthoritiesExtension.ExtensionFactory);
            case ExtensionType.PostHandshakeAuth:
                return new TypedExtension<PostHandshakeAuthExtension>(extensionType, extensionData, handshakeMessageType, PostHandshakeAuthExtension.PostHandshakeParser);
            case ExtensionType.KeyShare:
                // KeyShare has a different layout per message, so the handshake type and data
                // length choose the parser.
                if (handshakeMessageType == HandshakeType.ClientHello) return new TypedExtension<KeyShareClientHelloExtension>(extensionType, extensionData, handshakeMessageType, KeyShareClientHelloExtension.Parser);

                // Data of at most 4 bytes is treated as the retry-request form; longer data is
                // treated as a ServerHello share.
                if (extensionData.Length <= 4) return new TypedExtension<KeyShareHelloRetryRequestExtension>(extensionType, extensionData, handshakeMessageType, KeyShareHelloRetryRequestExtension.Parser);

                return new TypedExtension<KeyShareServerHelloExtension>(extensionType, extensionData, handshakeMessageType, KeyShareServerHelloExtension.Parser);
            default:
                // Unrecognized types still get a typed wrapper so that As and GetValue behave the
                // same for every extension.
                return new TypedExtension<UnknownExtensionFactory>(extensionType, extensionData, handshakeMessageType, UnknownExtensionFactory.Factory);
        }
    }
}
