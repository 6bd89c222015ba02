/*
 * Defines TLS 1.3 handshake messages, and readers and writers that move some of them between
 * message objects and big-endian wire bytes. Each reader pulls fields in wire order from a
 * BigEndianReader and builds the message, and the matching writer emits the same fields in the
 * same order. Message classes guard their accessors with EnsureNotDisposed, report their body size
 * through GetBodyLength, and pass themselves to the matching ConnectionState.HandleMessage
 * overload from Accept. Pseudo messages carry no wire body and feed client events into the same
 * dispatch. ClientHelloMessage also keeps replacement bytes from CalculateBinders and an optional
 * pre-shared key entry until AddPreSharedKey swaps it in.
 */
using Rebex.Security.Cryptography;
using System.Linq;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Writes the whole KeyUpdateMessage body as one byte, taken from the KeyUpdate value cast to byte.
/// </summary>
class SingleByteMessageWriter : MessageSerializer<KeyUpdateMessage> {
    protected override void WriteMessage(BigEndianWriter writer, KeyUpdateMessage message) => writer.WriteByte((byte)message.KeyUpdate);
}
/// <summary>
/// Reads a NewSessionTicketMessage body in wire order: 4-byte lifetime, 4-byte age add, a nonce
/// with a 1-byte length prefix, a ticket with a 2-byte length prefix, then the extensions.
/// </summary>
class HelloRetryRequestReader : MessageDeserializer<NewSessionTicketMessage> {
    public HelloRetryRequestReader(ExtensionRules2 rules, BigEndianReaderPool readerPool) : base(rules, readerPool) {
    }
    /// <summary>
    /// The read order here must match HelloRetryRequestWriter.WriteMessage field for field, or a
    /// round trip would shift every later field.
    /// </summary>
    protected override NewSessionTicketMessage CreateMessage(BigEndianReader reader, HandshakeHeader header) {
        uint ticketLifetime = reader.ReadUInt32();
        uint ticketAgeAdd = reader.ReadUInt32();
        byte nonceLength = reader.ReadByte();
        var ticketNonce = reader.ReadSegment(nonceLength);
        var ticketLength = reader.ReadUInt16();
        var ticket = reader.ReadSegment(ticketLength);
        // Extensions come last, so ReadExtensions consumes what remains after the ticket and gets
        // the header so the base class can apply its rules for this message type.
        var extensions = ReadExtensions(reader, header);

        return new NewSessionTicketMessage(header, ticketLifetime, ticketAgeAdd, ticketNonce, ticket, extensions);
    }
}
/// <summary>
/// Serializes NewSessionTicketMessage in exactly the order HelloRetryRequestReader reads it, with
/// each variable field preceded by its length.
/// </summary>
class HelloRetryRequestWriter : MessageSerializer<NewSessionTicketMessage> {
    protected override void WriteMessage(BigEndianWriter writer, NewSessionTicketMessage message) {
        writer.WriteUInt32(message.TicketLifetime);
        writer.WriteUInt32(message.TicketAgeAdd);
        // The byte cast keeps only the low 8 bits of the count, so the prefix matches the nonce
        // only when it is at most 255 bytes; a 300-byte nonce would get prefix 44.
        writer.WriteByte((byte)message.TicketNonce.Count);
        PacketWriteExtensions.WriteSegments(writer, message.TicketNonce);
        // Same rule with 16 bits: the ticket prefix is correct only for tickets of at most 65535
        // bytes.
        writer.WriteUInt16((ushort)message.Ticket.Count);
        PacketWriteExtensions.WriteSegments(writer, message.Ticket);
        WriteExtensions(writer, message);
    }
}
/// <summary>
/// Parses a ServerHello body and, in one case, rejects extensions that the extension rules do not
/// allow for this header.
/// </summary>
class ServerHelloReader2 : MessageDeserializer<ServerHelloMessage> {
    public ServerHelloReader2(ExtensionRules2 rules, BigEndianReaderPool readerPool) : base(rules, readerPool) {
    }
    protected override ServerHelloMessage CreateMessage(BigEndianReader reader, HandshakeHeader header) {
        var protocolVersion = (ProtocolVersion)reader.ReadUInt16();
        // The random field has no length prefix on the wire and is always read as exactly 32
        // bytes.
        var random = reader.ReadBytes(32);
        var sessionIdLength = reader.ReadByte();
        var sessionId = reader.ReadSegment(sessionIdLength);
        var cipherSuite = reader.ReadUInt16();
        var compressionMethod = reader.ReadByte();
        // Compression method is a single byte here, unlike ClientHello's list, and the extensions
        // block follows it.
        var extensions = ReadExtensions(reader, header);

        var message = new ServerHelloMessage(header, protocolVersion, (Segment<byte>)random, sessionId, compressionMethod, cipherSuite, extensions);
        // When GetNegotiatedVersion yields a version, the message is returned without the
        // per-extension check below; the check runs only when no version comes back.
        if (message.GetNegotiatedVersion().HasValue) {
            return message;
        }

        // Explicit enumerator with Dispose in finally releases the enumerator even when an
        // extension type is rejected mid-loop. The first type for which Rules.IsAllowedFor is
        // false aborts parsing with a TlsProtocolException naming that type.
        var enumerator = message.Extensions.GetEnumerator();
        try {
            while (enumerator.MoveNext()) {
                var extensionType = enumerator.Current.Type;
                if (!Rules.IsAllowedFor(header, extensionType)) {
                    throw new TlsProtocolException(StringFormatter.Format(UnexpectedExtensionError, new object[] { extensionType }));
                }
            }
        } finally {
            enumerator.Dispose();
        }

        return message;
    }
}
/// <summary>
/// Writes ServerHello fields in the order ServerHelloReader2 reads them. Random is written without
/// a prefix, so the reader's fixed 32-byte read lines up only when Random holds exactly 32 bytes.
/// </summary>
class ServerHelloWriter : MessageSerializer<ServerHelloMessage> {
    protected override void WriteMessage(BigEndianWriter writer, ServerHelloMessage message) {
        writer.WriteUInt16((ushort) message.ProtocolVersion);
        PacketWriteExtensions.WriteSegments(writer, message.Random);
        // Session id count is cast to byte, so the prefix is correct only for ids of up to 255
        // bytes.
        writer.WriteByte((byte) message.SessionId.Count);
        PacketWriteExtensions.WriteSegments(writer, message.SessionId);
        writer.WriteUInt16(message.CipherSuite);
        writer.WriteByte(message.CompressionMethod);
        WriteExtensions(writer, message);
    }
}
/// <summary>
/// Holds a Certificate message: an opaque request context and a segment of certificate entries.
/// </summary>
class CertificateMessage : HandshakeMessage {
    public CertificateMessage(HandshakeHeader header, Segment<byte> requestContext, Segment<CertificateEntry> certificateEntries) : base(header) {
        // A null header is accepted, which is what the two-argument constructor passes for locally
        // built messages; only a header of another message type is rejected.
        if (header != null && header.MessageType != HandshakeType.Certificate) {
            throw new System.ArgumentException(nameof(header));
        }

        this.requestContext = requestContext;
        this.certificateEntries = certificateEntries;
    }

    public CertificateMessage(Segment<byte> requestContext, Segment<CertificateEntry> certificateEntries) : this(null, requestContext, certificateEntries) {
    }

    public Segment<byte> RequestContext {
        get {

            EnsureNotDisposed();
            return requestContext;
        }
    }

    public Segment<CertificateEntry> CertificateEntries {
        get {

            EnsureNotDisposed();
            return certificateEntries;
        }
    }

    /// <summary>
    /// Body is a 1-byte context length, the context, a 3-byte list length, then the entries as
    /// sized by SizeCalculator. Example: an empty context and entries totalling 1000 bytes give 1 +
    /// 0 + 3 + 1000 = 1004.
    /// </summary>
    protected override int GetBodyLength() {
        return 1 + RequestContext.Count + 3 + SizeCalculator.GetSize(CertificateEntries);
    }

    protected override HandshakeType GetMessageType() {
        return HandshakeType.Certificate;
    }

    public override string GetMessageName() {
        EnsureNotDisposed();
        return TypeName;
    }

    /// <summary>
    /// Double dispatch: passing this with its static type selects the CertificateMessage overload
    /// of HandleMessage on the current state.
    /// </summary>
    protected override AsyncResult<StateTransition> Accept(ConnectionState state) {
        return state.HandleMessage(this);
    }

    public override string ToString() {
        return TlsMessageWriters.WriteCertificateMessage(this, new CodeWriter()).ToString();
    }

    [Sensitive]
    private Segment<byte> requestContext;

    [Sensitive]
    private Segment<CertificateEntry> certificateEntries;

    public const string TypeName = "Certificate";
}
/// <summary>
/// Holds a CertificateRequest message; lookups by extension type go through an IExtensionCollection
/// built once from the extensions in the constructor.
/// </summary>
class CertificateRequestMessage : HandshakeMessage, IExtensionCollection {
    public CertificateRequestMessage(HandshakeHeader header, Segment<byte> requestContext, Segment<Extension> extensions) : base(header) {
        if (header != null && header.MessageType != HandshakeType.CertificateRequest) {
            throw new System.ArgumentException(nameof(header));
        }
        this.requestContext = requestContext;
        this.extensions = extensions;
        // The collection is built from the segment given here, and every extension query and
        // GetExtensionsLength read from it, not from the raw segment.
        extensionCollection = ExtensionCollection.Create(extensions);
    }

    public CertificateRequestMessage(Segment<byte> requestContext, Segment<Extension> extensions) : this(null, requestContext, extensions) {
    }
    public Segment<byte> RequestContext {
        get {

            EnsureNotDisposed();
            return requestContext;
        }
    }

    public Segment<Extension> Extensions {
        get {

            EnsureNotDisposed();
            return extensions;
        }
    }

    public System.Collections.Generic.IEnumerable<Extension> GetExtensions(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType
        extensionType) {
        EnsureNotDisposed();
        return extensionCollection.GetExtensions(extensionType);
    }

    public int GetExtensionsLength() {
        EnsureNotDisposed();
        return extensionCollection.GetExtensionsLength();
    }

    public bool HasExtension(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType extensionType) {
        EnsureNotDisposed();
        return extensionCollection.HasExtension(extensionType);
    }

    /// <summary>
    /// True when the context holds at least one byte; an empty context gives false.
    /// </summary>
    public bool HasRequestContext() {
        EnsureNotDisposed();
        return !requestContext.IsEmpty;
    }

    public override string GetMessageName() {
        EnsureNotDisposed();
        return TypeName;
    }

    public override string ToString() {
        EnsureNotDisposed();
        return TlsMessageWriters.WriteCertificateRequest(this, new CodeWriter()).ToString();
    }

    protected override AsyncResult<StateTransition> Accept(ConnectionState state) {
        return state.HandleMessage(this);
    }

    /// <summary>
    /// 1-byte context length, the context, 2-byte extensions length, then the extensions. Example:
    /// 4-byte context and 20 bytes of extensions give 1 + 4 + 2 + 20 = 27.
    /// </summary>
    protected override int GetBodyLength() {
        return 1 + RequestContext.Count + 2 + GetExtensionsLength();
    }

    protected override HandshakeType GetMessageType() {
        return HandshakeType.CertificateRequest;
    }

    public const string TypeName = "CertificateRequest";

    [Sensitive]
    private Segment<Extension> extensions;

    [Sensitive]
    private Segment<byte> requestContext;
    private IExtensionCollection extensionCollection;
}
/// <summary>
/// Holds a CertificateVerify message. The constructor checks the header type, then rejects an empty
/// signature, then runs the scheme through TlsHelpers.ValidateSignatureScheme, and only after all
/// three passes does it store the fields.
/// </summary>
class CertificateVerifyMessage : HandshakeMessage {
    public CertificateVerifyMessage(HandshakeHeader header, SignatureScheme signatureScheme, Segment<byte> signature) : base(header) {
        if (header != null && header.MessageType != HandshakeType.CertificateVerify) {
            throw new System.ArgumentException(nameof(header));
        }

        if (signature.IsEmpty) {
            throw new System.ArgumentException(nameof(signature));
        }

        TlsHelpers.ValidateSignatureScheme(signatureScheme);
        this.signature = signature;
        this.signatureScheme = signatureScheme;
    }

    public CertificateVerifyMessage(SignatureScheme signatureScheme, Segment<byte> signature) : this(null, signatureScheme, signature) {
    }

    public SignatureScheme SignatureScheme {
        get {

            EnsureNotDisposed();
            return signatureScheme;
        }
    }

    public Segment<byte> Signature {
        get {

            EnsureNotDisposed();
            return signature;
        }
    }

    public override string GetMessageName() {
        return TypeName;
    }

    public override string ToString() {
        return TlsMessageWriters.WriteCertificateVerify(this, new CodeWriter()).ToString();
    }

    /// <summary>
    /// 2 bytes of signature scheme plus a 2-byte signature length precede the signature, hence 4. A
    /// 256-byte signature gives 260.
    /// </summary>
    protected override int GetBodyLength() {
        return 4 + Signature.Count;
    }

    protected override HandshakeType GetMessageType() {
        return HandshakeType.CertificateVerify;
    }

    protected override AsyncResult<StateTransition> Accept(ConnectionState state) {
        return state.HandleMessage(this);
    }

    public const string TypeName = "CertificateVerify";

    private readonly SignatureScheme signatureScheme;

    [Sensitive]
    private Segment<byte> signature;
}
/// <summary>
/// Pseudo message with no body. IsPseudoMessage is true and the type is PseudoClientDisconnect, and
/// it reaches the state machine through the same Accept dispatch as wire messages.
/// </summary>
class ClientDisconnectedMessage : HandshakeMessage {
    public override bool IsPseudoMessage {
        get {

            EnsureNotDisposed();
            return true;
        }
    }

    public override string GetMessageName() {
        EnsureNotDisposed();
        return "ClientDisconnected";
    }

    protected override AsyncResult<StateTransition> Accept(ConnectionState state) {
        return state.HandleMessage(this);
    }

    protected override int GetBodyLength() {
        return 0;
    }

    protected override HandshakeType GetMessageType() {
        return HandshakeType.PseudoClientDisconnect;
    }
}
/// <summary>
/// Pseudo message that starts the client handshake. It keeps the settings, the cipher suite ids
/// read from those settings once in the constructor, and a key share collection keyed by NamedGroup
/// that starts empty.
/// </summary>
class ClientStartHandshakeMessage : HandshakeMessage {
    public ClientStartHandshakeMessage(ClientHandshakeSettings handshakeSettings) {
        // Settings are required because the constructor reads CipherSuiteIds from them
        // immediately.
        if (handshakeSettings == null) {
            throw new System.ArgumentNullException(nameof(handshakeSettings));
        }

        settings = handshakeSettings;
        keyShares = new KeyShareCollection();
        cipherSuites = Settings.CipherSuiteIds;
    }

    public ClientHandshakeSettings Settings {
        get {

            EnsureNotDisposed();
            return settings;
        }
    }

    public Segment<ushort> CipherSuites {
        get {

            EnsureNotDisposed();
            return cipherSuites;
        }
    }

    public override bool IsPseudoMessage {
        get {

            EnsureNotDisposed();
            return true;
        }
    }

    /// <summary>
    /// Despite the name, this returns the key shares held in the collection, which AddExtension
    /// fills.
    /// </summary>
    public System.Collections.Generic.IEnumerable<KeyExchange> Extensions {
        get {

            EnsureNotDisposed();
            return keyShares.KeyShares;
        }
    }

    public void AddExtension(KeyExchange keyExchange) {
        EnsureNotDisposed();
        keyShares.AddKeyShare(keyExchange);
    }

    public KeyExchange GetExtension(NamedGroup namedGroup) {
        EnsureNotDisposed();
        return keyShares.GetKeyShare(namedGroup);
    }

    public bool HasExtension(NamedGroup namedGroup) {
        EnsureNotDisposed();
        return keyShares.HasKeyShare(namedGroup);
    }

    /// <summary>
    /// Disposes the held key shares as well as removing them, so KeyExchange objects returned
    /// earlier by GetExtension should not be used afterwards.
    /// </summary>
    public void ClearExtensions() {
        EnsureNotDisposed();
        keyShares.DisposeAndClear();
    }

    public override string GetMessageName() {
        EnsureNotDisposed();
        return "ClientStartHandshake";
    }

    protected override AsyncResult<StateTransition> Accept(ConnectionState state) {
        return state.HandleMessage(this);
    }

    protected override int GetBodyLength() {
        return 0;
    }

    protected override HandshakeType GetMessageType() {
        return HandshakeType.PseudoClientStartHandshake;
    }

    /// <summary>
    /// On explicit disposal the key shares are disposed and cleared; when disposing is false
    /// nothing is released here.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing) {
            ClearExtensions();
        }
    }

    [Sensitive]
    private Segment<ushort> cipherSuites;

    private readonly ClientHandshakeSettings settings;
    private KeyShareCollection keyShares;
}
/// <summary>
/// Holds a ClientHello. Besides the wire fields it keeps initialBytes, which replace the normal
/// encoding once CalculateBinders runs, binderBytes set from outside, and an optional pre-shared
/// key extension held apart until AddPreSharedKey puts it in place.
/// </summary>
class ClientHelloMessage : HandshakeMessage, IExtensionCollection {
    public ClientHelloMessage(HandshakeHeader header, ProtocolVersion legacyVersion, Segment<byte> random, Segment<byte> sessionId, Segment<ushort> cipherSuite, Segment<byte> compressionMethods, Segment<Extension> extensions)
        : this(header, legacyVersion, random, sessionId, cipherSuite, compressionMethods, extensions, Optional<PreSharedKeyExtension>.None) {
    }

    /// <summary>
    /// Header type is checked, and random and the cipher suite list must both be non-empty; session
    /// id, compression methods and extensions may be empty.
    /// </summary>
    public ClientHelloMessage(HandshakeHeader header, ProtocolVersion legacyVersion, Segment<byte> random, Segment<byte> sessionId, Segment<ushort> cipherSuite, Segment<byte> compressionMethods, Segment<Extension> extensions,
               Optional<PreSharedKeyExtension> preSharedKeys) : base(header) {
        if (header != null && header.MessageType != HandshakeType.ClientHello) {
            throw new System.ArgumentException(nameof(header));
        }

        if (random.IsEmpty) {
            throw new System.ArgumentException(nameof(random));
        }

        if (cipherSuite.IsEmpty) {
            throw new System.ArgumentException(nameof(cipherSuite));
        }

        this.random = random;
        this.sessionId = sessionId;
        this.extensions = extensions;
        this.legacyVersion = legacyVersion;
        this.compressionMethods = compressionMethods;
        cipherSuites = cipherSuite;
        // A null optional is turned into None, so preSharedKeys is never null and HasPreSharedKeys
        // can read HasValue directly.
        this.preSharedKeys = preSharedKeys ?? Optional<PreSharedKeyExtension>.None;
        // Both start empty: HasInitialBytes stays false until CalculateBinders assigns
        // initialBytes.
        initialBytes = Segment<byte>.Empty;
        binderBytes = Segment<byte>.Empty;
        extensionCollection = ExtensionCollection.Create(this.extensions);
    }

    public ClientHelloMessage(ProtocolVersion legacyVersion, Segment<byte> random, Segment<byte> sessionId, Segment<ushort> cipherSuite, Segment<byte> compressionMethods, Segment<Extension> extensions)
        : this(null, legacyVersion, random, sessionId, cipherSuite, compressionMethods, extensions, Optional<PreSharedKeyExtension>.None) {
    }

    public ClientHelloMessage(ProtocolVersion legacyVersion, Segment<byte> random, Segment<byte> sessionId, Segment<ushort> cipherSuite, Segment<byte> compressionMethods, Segment<Extension> extensions,
               Optional<PreSharedKeyExtension> preSharedKeys) : this(null, legacyVersion, random, sessionId, cipherSuite, compressionMethods, extensions, preSharedKeys) {
    }

    public ProtocolVersion LegacyVersion {
        get {

            EnsureNotDisposed();
            return legacyVersion;
        }
    }

    public Segment<byte> Random {
        get {

            EnsureNotDisposed();
            return random;
        }
    }

    public Segment<byte> SessionId {
        get {

            EnsureNotDisposed();
            return sessionId;
        }
    }

    public Segment<ushort> CipherSuites {
        get {

            EnsureNotDisposed();
            return cipherSuites;
        }
    }

    public Segment<byte> CompressionMethods {
        get {

            EnsureNotDisposed();
            return compressionMethods;
        }
    }

    public Segment<Extension> Extensions {
        get {

            EnsureNotDisposed();
            return extensions;
        }
    }

    public System.Collections.Generic.IEnumerable<Extension> GetExtensions(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType
        extensionType) {
        EnsureNotDisposed();
        return extensionCollection.GetExtensions(extensionType);
    }

    public int GetExtensionsLength() {
        EnsureNotDisposed();
        return extensionCollection.GetExtensionsLength();
    }

    public bool HasExtension(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType extensionType) {
        EnsureNotDisposed();
        return extensionCollection.HasExtension(extensionType);
    }

    /// <summary>
    /// True only after CalculateBinders, because the constructor sets initialBytes empty and that
    /// call writes at least the marker byte and header.
    /// </summary>
    public bool HasInitialBytes {
        get => !initialBytes.IsEmpty;
    }

    /// <summary>
    /// After CalculateBinders this returns the bytes it built, not the base encoding, so anything
    /// reading EncodedBytes sees the replacement.
    /// </summary>
    public override Segment<byte> EncodedBytes {
        get {
            EnsureNotDisposed();
            return HasInitialBytes ? initialBytes : base.EncodedBytes;
        }
    }

    /// <summary>
    /// Readable only after CalculateBinders and only while a pre-shared key is pending. If the last
    /// extension is not PreSharedKey it returns whatever the setter stored; otherwise it cuts the
    /// binders off the end of EncodedBytes.
    /// </summary>
    public Segment<byte> BinderBytes {
        get {
            EnsureNotDisposed();
            if (!HasInitialBytes) {
                throw new System.InvalidOperationException("ClientHello is not truncated message.");
            }

            if (!HasPreSharedKeys) {
                throw new System.InvalidOperationException(
                    "Syntetic ClientHello does not have truncated (-PresharedKey.Binders) version.");
            }

            if (!EndsWithPreSharedKey) {
                return binderBytes;
            }

            // Example: EncodedBytes of 300 bytes and a binders length of 35 give the first 265
            // bytes.
            var preSharedKey = extensions[extensions.Count - 1].As<PreSharedKeyExtension>();
            var bindersLength = preSharedKey.GetBindersLength();
            var encoded = EncodedBytes;
            return encoded.Slice(0, (encoded.Count - bindersLength));
        }
        // The setter only stores the value; the getter hands it back only when the message has
        // initial bytes and its last extension is not PreSharedKey.
        set {
            EnsureNotDisposed();
            if (!HasPreSharedKeys) {
                throw new System.InvalidOperationException(
                    "Syntetic ClientHello does not have truncated (+PresharedKey.Binders) version.");
            }

            binderBytes = value;
        }
    }

    public bool HasPreSharedKeys {
        get {
            EnsureNotDisposed();
            return preSharedKeys.HasValue;
        }
    }

    public Optional<PreSharedKeyExtension> PreSharedKeys {
        get {
            EnsureNotDisposed();
            return preSharedKeys;
        }
    }

    /// <summary>
    /// Checks only the last extension, and only while a pre-shared key is pending; without one it
    /// is false whatever the extensions hold.
    /// </summary>
    public bool EndsWithPreSharedKey {
        get {
            EnsureNotDisposed();
            if (HasPreSharedKeys) {
                return extensions[extensions.Count - 1].Type == Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.PreSharedKey;
            }

            return false;
        }
    }

    /// <summary>
    /// Replaces the message encoding with a marker byte 0xfe, the hash size as a Uint24 header, and
    /// the hash of Bytes. For a 32-byte hash that is 1 + 3 + 32 = 36 bytes. It returns the same
    /// instance for chaining, and a second call overwrites initialBytes.
    /// </summary>
    public virtual ClientHelloMessage CalculateBinders(HashProvider hashingAlgorithm) {
        EnsureNotDisposed();
        if (hashingAlgorithm == null) {
            throw new System.ArgumentNullException(nameof(hashingAlgorithm));
        }

        var hasher = new BigEndianWriter();
        hasher.WriteByte(0xfe);
        int? hashLength = HashProvider.GetHashSize(hashingAlgorithm.Algorithm);
        // Nullable.Value throws InvalidOperationException if GetHashSize gives no size for the
        // algorithm, so an unsized algorithm fails before anything is hashed.
        int headerValue = hashLength.Value;
        PacketWriteExtensions.WriteHeader(hasher, (Uint24)headerValue);
        // Bytes is read here, before initialBytes is assigned on the line after the hash is
        // written.
        var hash = hashingAlgorithm.ComputeHash(Bytes.ToArray());
        PacketWriteExtensions.WriteSegments(hasher, (Segment<byte>)hash);
        initialBytes = (Segment<byte>)hasher.ToArray();

        return this;
    }

    /// <summary>
    /// Overwrites the last extension slot with the full extension, which must have
    /// ShouldIncludeBinders set. It then clears preSharedKeys and rebuilds the lookup collection so
    /// queries see the new entry. After this HasPreSharedKeys is false, so BinderBytes and a second
    /// call both throw.
    /// </summary>
    public virtual ClientHelloMessage AddPreSharedKey(PreSharedKeyExtension fullPresharedKeyExtension) {
        EnsureNotDisposed();
        if (HasPreSharedKeys == false) {
            throw new System.InvalidOperationException("Syntetic ClientHello does not have truncated (+PresharedKey.Binders) version.");
        }

        if (fullPresharedKeyExtension.ShouldIncludeBinders == false) {
            throw new System.ArgumentException("fullPresharedKeyExtension");
        }

        // Assumes the pending pre-shared key occupies the last slot; whatever is there is replaced
        // without checking its type.
        extensions[extensions.Count - 1] = fullPresharedKeyExtension;
        preSharedKeys = Optional<PreSharedKeyExtension>.None;
        extensionCollection = ExtensionCollection.Create(extensions);
        return this;
    }

    public override string GetMessageName() {
        EnsureNotDisposed();
        return TypeName;
    }

    public override string ToString() {
        EnsureNotDisposed();
        return TlsMessageWriters.WriteClientHello(this, new CodeWriter()).ToString();
    }

    /// <summary>
    /// Returns no version when SupportedVersions appears more than once, when it is not a
    /// server-side list including the legacy value, or when the list contains Tls13. Without the
    /// extension, a legacy value of Tls13 maps to Tls12 and any other value is returned as is.
    /// Otherwise the result comes from GetFirst on the versions.
    /// </summary>
    public override Optional<ProtocolVersion> GetNegotiatedVersion() {
        var versionExtensions = GetExtensions(ExtensionType.SupportedVersions);
        var extensionCount = versionExtensions.Count();
        if (extensionCount > 1) {
            return Optional<ProtocolVersion>.None;
        }

        if (extensionCount == 0) {
            return (Optional<ProtocolVersion>)(legacyVersion == ProtocolVersion.Tls13 ? ProtocolVersion.Tls12 : legacyVersion);
        }

        // The count was checked to be exactly one above, so Single does not throw here.
        var supportedVersions = versionExtensions.Single().As<SupportedVersionsExtension>();
        if (!supportedVersions.IsValidated || !supportedVersions.HasVersionList) {
            return Optional<ProtocolVersion>.None;
        }

        var versions = supportedVersions.Versions;
        if (versions.Exists(version => version == ProtocolVersion.Tls13)) {
            return Optional<ProtocolVersion>.None;
        }

        return (Optional<ProtocolVersion>)versions.GetFirst();
    }

    protected override AsyncResult<StateTransition> Accept(ConnectionState state) {
        return state.HandleMessage(this);
    }

    /// <summary>
    /// 35 covers the 2-byte version, 32-byte random and 1-byte session id length; then 2 for the
    /// suite list length, 2 per suite, 1 for the compression list length, the methods, and 2 for
    /// the extensions length. Example: 32-byte id, 3 suites, 1 method, 100 bytes of extensions give
    /// 35 + 32 + 2 + 6 + 1 + 1 + 2 + 100 = 179.
    /// </summary>
    protected override int GetBodyLength() {
        return 35 + SessionId.Count + 2 + CipherSuites.Count * 2 + 1 + CompressionMethods.Count + 2 + GetExtensionsLength();
    }

    protected override HandshakeType GetMessageType() {
        return HandshakeType.ClientHello;
    }

    public const string TypeName = "ClientHello";
    private const string NotTruncatedError = "ClientHello is not truncated message.";
    private const string NoTruncatedVersionError = "Syntetic ClientHello does not have truncated (-PresharedKey.Binders) version.";

    [Sensitive]
    private Segment<Extension> extensions;

    [Sensitive]
    private Segment<byte> compressionMethods;

    [Sensitive]
    private Segment<byte> sessionId;

    [Sensitive]
    private ProtocolVersion legacyVersion;

    [Sensitive]
    private Segment<byte> random;

    [Sensitive]
    private Segment<ushort> cipherSuites;
    private Segment<byte> initialBytes;
    private Segment<byte> binderBytes;
    private Optional<PreSharedKeyExtension> preSharedKeys;
    private IExtensionCollection extensionCollection;
}
/// <summary>
/// Pseudo message with no content that only records how many bytes a full message still needs; that
/// count doubles as its body length.
/// </summary>
class EmptyPseudoMessage : HandshakeMessage {
    public EmptyPseudoMessage() : this(0) {
    }

    public EmptyPseudoMessage(int requiredBytesForFullMessage) {
        // Negative counts are rejected, so RequiredBytes and GetBodyLength are never below zero.
        if (requiredBytesForFullMessage < 0) {
            throw new System.ArgumentOutOfRangeException(nameof(requiredBytesForFullMessage));
        }

        requiredBytes = requiredBytesForFullMessage;
    }

    public int RequiredBytes {
        get {
            EnsureNotDisposed();
            return requiredBytes;
        }
    }

    public override string GetMessageName() {
        EnsureNotDisposed();
        return "EmptyPseudoMessage";
    }

    protected override int GetBodyLength() {
        return RequiredBytes;
    }

    protected override HandshakeType GetMessageType() {
        return HandshakeType.PseudoEmpty;
    }

    /// <summary>
    /// This message has no handler; dispatching it to a state always throws, so callers must check
    /// for it before Accept.
    /// </summary>
    protected override AsyncResult<StateTransition> Accept(ConnectionState state) {
        throw new System.InvalidOperationException();
    }

    /// <summary>
    /// Shared instance with zero required bytes, created by the parameterless constructor.
    /// </summary>
    public static readonly EmptyPseudoMessage Empty = new EmptyPseudoMessage();
    private readonly int requiredBytes;
}
/// <summary>
/// Holds an EncryptedExtensions message: only an extension list, looked up through a collection
/// built once in the constructor.
/// </summary>
class EncryptedExtensionsMessage : HandshakeMessage, IExtensionCollection {
    public EncryptedExtensionsMessage(HandshakeHeader header, Segment<Extension> extensions) : base(header) {
        if (header != null && header.MessageType != HandshakeType.EncryptedExtensions) {
            throw new System.ArgumentException(nameof(header));
        }

        this.extensions = extensions;
        extensionCollection = ExtensionCollection.Create(this.extensions);
    }

    public EncryptedExtensionsMessage(Segment<Extension> extensions) : this(null, extensions) {
    }

    public Segment<Extension> Extensions {
        get {
            EnsureNotDisposed();
            return extensions;
        }
    }

    public System.Collections.Generic.IEnumerable<Extension> GetExtensions(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType
        extensionType) {
        EnsureNotDisposed();
        return extensionCollection.GetExtensions(extensionType);
    }

    public int GetExtensionsLength() {
        EnsureNotDisposed();
        return extensionCollection.GetExtensionsLength();
    }

    public bool HasExtension(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType extensionType) {
        EnsureNotDisposed();
        return extensionCollection.HasExtension(extensionType);
    }

    public override string GetMessageName() {
        EnsureNotDisposed();
        return TypeName;
    }

    public override string ToString() {
        EnsureNotDisposed();
        return TlsMessageWriters.WriteEncryptedExtensions(this, new CodeWriter()).ToString();
    }

    protected override AsyncResult<StateTransition> Accept(ConnectionState state) {
        return state.HandleMessage(this);
    }

    /// <summary>
    /// 2-byte extensions length plus the extensions; with no extensions the body is 2 bytes.
    /// </summary>
    protected override int GetBodyLength() {
        return 2 + GetExtensionsLength();
    }

    protected override HandshakeType GetMessageType() {
        return HandshakeType.EncryptedExtensions;
    }

    public const string TypeName = "EncryptedExtensions";

    [Sensitive]
    private Segment<Extension> extensions;
    private IExtensionCollection extensionCollection;
}
/// <summary>
/// Message with an empty body whose header must carry the Certificate2 type, the same type
/// GetMessageType reports.
/// </summary>
class EndOfEarlyDataMessage : HandshakeMessage {
    public EndOfEarlyDataMessage(HandshakeHeader header) : base(header) {
        if (header != null && header.MessageType != HandshakeType.Certificate2) {
            throw new System.ArgumentException(nameof(header));
        }
    }

    public EndOfEarlyDataMessage() : this(null) {
    }

    public override string GetMessageName() {
        EnsureNotDisposed();
        return "EndOfEarlyData";
    }

    protected override int GetBodyLength() {
        return 0;
    }

    protected override HandshakeType GetMessageType() {
        return HandshakeType.Certificate2;
    }

    protected override AsyncResult<StateTransition> Accept(ConnectionState state) {
        return state.HandleMessage(this);
    }
}
