/*
 * Models TLS handshake messages as objects sharing one abstract base. Wire messages (ServerHello,
 * Finished, KeyUpdate, NewSessionTicket) hold their parsed fields and compute their body length
 * from them. Pseudo messages report IsPseudoMessage as true and a zero body length, yet go through
 * the same dispatch. Each message reaches processing through AcceptChecked, which checks its input
 * and calls the subclass Accept, which passes the message to the matching
 * ConnectionState.HandleMessage overload. The base builds a HandshakeHeader on demand from the
 * subclass's type and length, and most members throw once the message is disposed.
 */
using System;
using System.Collections.Generic;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

/// <summary>
/// Pseudo message with no body that carries an optional next state transition into the state
/// handler.
/// </summary>
internal class EntryNewStateMessage : HandshakeMessage
{
	private const string MessageName = "EntryNewStatePseudoMessage";

	private Optional<StateTransition> nextState;

	public Optional<StateTransition> NextState
	{
		get => nextState;
		private set => nextState = value;
	}

	public EntryNewStateMessage(Optional<StateTransition> nextState)
	{
		// Optional is compared as an object here, so a null argument is replaced by Optional.None
		// and NextState is never null afterwards.
		this.NextState = ((object)nextState != null) ? nextState : Optional<StateTransition>.None;
	}

	private EntryNewStateMessage() : this(Optional<StateTransition>.None)
	{
	}

	/// <summary>
	/// Shared instance built through the private constructor, so its NextState is None. Disposing
	/// it sets the flag that later disposal checks on this same object read.
	/// </summary>
	private static readonly EntryNewStateMessage instance = new EntryNewStateMessage();

	public override bool IsPseudoMessage
	{
		get
		{
			EnsureNotDisposed();
			return true;
		}
	}

	/// <summary>
	/// Returns the same object on every call, not a fresh message.
	/// </summary>
	public static EntryNewStateMessage Instance => instance;

	public override string GetMessageName()
	{
		EnsureNotDisposed();
		return MessageName;
	}

	/// <summary>
	/// A pseudo message has no body, so a header built for it carries length 0.
	/// </summary>
	protected override int GetBodyLength()
	{
		return 0;
	}

	protected override HandshakeType GetMessageType()
	{
		return HandshakeType.EntryNewState;
	}

	protected override AsyncResult<StateTransition> Accept(ConnectionState connectionState)
	{
		return connectionState.HandleMessage(this);
	}
}

/// <summary>
/// Finished message whose body is exactly the verify data.
/// </summary>
internal class FinishedMessage : HandshakeMessage
{
	public const string MessageName = "Finished";

	/// <summary>
	/// Holds a segment over the caller's bytes as given; the constructor does not make a copy of
	/// its own.
	/// </summary>
	[Sensitive]
	private Segment<byte> verifyData;

	public Segment<byte> VerifyData
	{
		get
		{
			EnsureNotDisposed();
			return verifyData;
		}
	}

	public FinishedMessage(HandshakeHeader header, Segment<byte> verifyData) : base(header)
	{
		// A null header is allowed and is built later from GetMessageType; a supplied header must
		// already say Finished.
		if (header != null && header.MessageType != HandshakeType.Finished)
		{
			throw new ArgumentException(nameof(header));
		}
		// Empty verify data is rejected, so GetBodyLength is never 0 for this message.
		if (verifyData.IsEmpty)
		{
			throw new ArgumentException(nameof(verifyData));
		}
		this.verifyData = verifyData;
	}

	public FinishedMessage(Segment<byte> verifyData)
		: this(null, verifyData)
	{
	}

	public override string GetMessageName()
	{
		EnsureNotDisposed();
		return MessageName;
	}

	public override string ToString()
	{
		EnsureNotDisposed();
		return TlsMessageWriters.WriteFinished(this, new CodeWriter()).ToString();
	}

	protected override int GetBodyLength()
	{
		// The body is the verify data alone, with no length prefix: 32 bytes of verify data give a
		// header length of 32.
		return VerifyData.Count;
	}

	protected override HandshakeType GetMessageType()
	{
		return HandshakeType.Finished;
	}

	protected override AsyncResult<StateTransition> Accept(ConnectionState connectionState)
	{
		return connectionState.HandleMessage(this);
	}
}

/// <summary>
/// Base for all handshake messages. Subclasses supply the name, type, body length and Accept; the
/// base keeps the header, the raw bytes and the disposal flag.
/// </summary>
internal abstract class HandshakeMessage : IDisposable
{
	public abstract string GetMessageName();

	protected abstract int GetBodyLength();

	protected abstract HandshakeType GetMessageType();

	protected abstract AsyncResult<StateTransition> Accept(ConnectionState connectionState);

	/// <summary>
	/// Set only by Dispose; EnsureNotDisposed reads it.
	/// </summary>
	private bool disposed;

	/// <summary>
	/// Null until a subclass constructor passes one in or Header builds one through CreateHeader.
	/// </summary>
	private HandshakeHeader header;

	/// <summary>
	/// Raw encoded message, header included; empty until Bytes is set.
	/// </summary>
	private Segment<byte> bytes;

	protected HandshakeMessage(HandshakeHeader header)
	{
		this.header = header;
		disposed = false;
	}

	protected HandshakeMessage()
		: this(null as HandshakeHeader)
	{
	}

	public HandshakeHeader Header
	{
		get
		{
			EnsureNotDisposed();
			// Built on first access, so the length reflects the subclass fields as they are at
			// that moment and is not recomputed later.
			if (header == null)
			{
				header = CreateHeader();
			}
			return header;
		}
	}

	public virtual Segment<byte> Bytes
	{
		get
		{
			EnsureNotDisposed();
			return bytes;
		}
		// Setting the bytes also updates Header.Bytes, which may build the header first if none
		// exists yet.
		set
		{
			EnsureNotDisposed();
			bytes = value;
			AfterPayloadChanged();
		}
	}

	/// <summary>
	/// By default the encoded form is the same segment as Bytes; subclasses may override it.
	/// </summary>
	public virtual Segment<byte> EncodedBytes
	{
		get
		{
			EnsureNotDisposed();
			return Bytes;
		}
	}

	public virtual bool IsPseudoMessage
	{
		get
		{
			EnsureNotDisposed();
			return false;
		}
	}

	/// <summary>
	/// Dispose(true) runs before the flag is set, so overrides can still call members that check
	/// disposal. A second Dispose call reaches Dispose(true) again with the flag already set.
	/// </summary>
	public void Dispose()
	{
		Dispose(true);
		disposed = true;
	}

	/// <summary>
	/// Entry point for processing: rejects a disposed message and a null state, then calls the
	/// subclass Accept, which picks the HandleMessage overload for its own type.
	/// </summary>
	public virtual AsyncResult<StateTransition> AcceptChecked(ConnectionState connectionState)
	{
		EnsureNotDisposed();
		if (connectionState == null)
		{
			throw new ArgumentNullException(nameof(connectionState));
		}
		return this.Accept(connectionState);
	}

	/// <summary>
	/// Base messages carry no version; ServerHelloMessage overrides this.
	/// </summary>
	public virtual Optional<ProtocolVersion> GetNegotiatedVersion()
	{
		return Optional<ProtocolVersion>.None;
	}

	public override string ToString()
	{
		EnsureNotDisposed();
		return this.GetMessageName();
	}

	protected virtual HandshakeHeader CreateHeader()
	{
		EnsureNotDisposed();
		// The body length is cast to Uint24, the three-byte length field of a TLS handshake
		// header.
		return new HandshakeHeader(GetMessageType(), (Uint24)GetBodyLength());
	}

	protected virtual void Dispose(bool disposing)
	{
	}

	protected virtual void EnsureNotDisposed()
	{
		if (disposed)
		{
			ThrowHelper.ThrowObjectDisposed(GetType());
		}
	}

	/// <summary>
	/// Keeps Header.Bytes in step with the payload: an empty payload clears it, otherwise the first
	/// four bytes (one type byte and three length bytes) become the header's encoding.
	/// </summary>
	private void AfterPayloadChanged()
	{
		if (bytes.IsEmpty)
		{
			Header.Bytes = Segment<byte>.Empty;
		}
		else
		{
			// HandshakeHeader.Bytes accepts only exactly four bytes, so this slice must give four
			// bytes to pass that check.
			Header.Bytes = bytes.Slice(0, 4);
		}
	}
}

/// <summary>
/// Handshake header: message type plus a 24-bit body length, with an optional four-byte encoded
/// form.
/// </summary>
internal class HandshakeHeader
{
	private Segment<byte> bytes;

	private HandshakeType messageType;

	private Uint24 length;

	public HandshakeType MessageType
	{
		get
		{
			return messageType;
		}
		private set
		{
			messageType = value;
		}
	}

	public Uint24 Length
	{
		get
		{
			return length;
		}
		private set
		{
			length = value;
		}
	}

	public Segment<byte> Bytes
	{
		get
		{
			return bytes;
		}
		set
		{
			// An empty segment is accepted to mean no encoding; any other length besides four
			// throws.
			if (!value.IsEmpty && value.Count != 4)
			{
				throw new ArgumentException(nameof(value));
			}
			bytes = value;
		}
	}

	/// <summary>
	/// True for five types only: ClientHello, ServerHello, Certificate2, Finished and KeyUpdate;
	/// every other type, pseudo types included, gives false.
	/// </summary>
	public bool IsKnownType
	{
		get
		{
			HandshakeType type = MessageType;
			switch (type)
			{
			case HandshakeType.ClientHello:
			case HandshakeType.ServerHello:
			case HandshakeType.Certificate2:
			case HandshakeType.Finished:
			case HandshakeType.KeyUpdate:
				return true;
			default:
				return false;
			}
		}
	}

	public HandshakeHeader(HandshakeType msgType, Uint24 length)
	{
		// The type is checked by TlsHelpers before any field is set, so a constructed header
		// always holds a type that passed that check.
		TlsHelpers.ValidateHandshakeType(msgType);
		MessageType = msgType;
		Length = length;
	}

	public override string ToString()
	{
		CodeWriter writer = new CodeWriter();
		writer.OpenNamedBlock("Handshake");
		writer.WriteNamedLine("msg_type", TlsHelpers.GetHandshakeTypeName(MessageType));
		writer.WriteNamedLine("length", Length);
		return writer.EndBlock().ToString();
	}
}

/// <summary>
/// Pseudo message with no body and no fields, passed to the state handler with type InitKeyUpdate.
/// </summary>
internal class InitKeyUpdateMessage : HandshakeMessage
{
	public override bool IsPseudoMessage
	{
		get
		{
			EnsureNotDisposed();
			return true;
		}
	}

	public override string GetMessageName()
	{
		EnsureNotDisposed();
		return "InitKeyUpdatePseudoMessage";
	}

	protected override AsyncResult<StateTransition> Accept(ConnectionState connectionState)
	{
		return connectionState.HandleMessage(this);
	}

	protected override int GetBodyLength()
	{
		return 0;
	}

	protected override HandshakeType GetMessageType()
	{
		return HandshakeType.InitKeyUpdate;
	}
}

/// <summary>
/// KeyUpdate message carrying one KeyUpdateRequest value.
/// </summary>
internal class KeyUpdateMessage : HandshakeMessage
{
	private readonly KeyUpdateRequest keyUpdate;

	public const string MessageName = "KeyUpdate";

	public KeyUpdateMessage(HandshakeHeader header, KeyUpdateRequest payload)
		: base(header)
	{
		// As with the other wire messages, a null header is built on demand; a supplied one must
		// say KeyUpdate.
		if (header != null && header.MessageType != HandshakeType.KeyUpdate)
		{
			throw new ArgumentException(nameof(header));
		}
		// The request value is checked by TlsHelpers before it is stored.
		TlsHelpers.ValidateKeyUpdateRequest(payload);
		keyUpdate = payload;
	}

	public KeyUpdateMessage(KeyUpdateRequest payload)
		: this(null, payload)
	{
	}

	public KeyUpdateRequest KeyUpdate
	{
		get
		{
			EnsureNotDisposed();
			return keyUpdate;
		}
	}

	public override string GetMessageName()
	{
		EnsureNotDisposed();
		return MessageName;
	}

	public override string ToString()
	{
		EnsureNotDisposed();
		return TlsMessageWriters.WriteKeyUpdate(this, new CodeWriter()).ToString();
	}

	protected override int GetBodyLength()
	{
		// The body is the single request_update byte, so the header length is always 1.
		return 1;
	}

	protected override HandshakeType GetMessageType()
	{
		return HandshakeType.KeyUpdate;
	}

	protected override AsyncResult<StateTransition> Accept(ConnectionState connectionState)
	{
		return connectionState.HandleMessage(this);
	}
}

/// <summary>
/// NewSessionTicket message that holds the ticket fields and answers extension queries through an
/// ExtensionCollection built once from the extensions segment.
/// </summary>
internal class NewSessionTicketMessage : HandshakeMessage, IExtensionCollection
{
	public const string MessageName = "NewSessionTicket";

	private readonly uint ticketLifetime;

	private readonly uint ticketAgeAdd;

	[Sensitive]
	private Segment<byte> ticketNonce;

	[Sensitive]
	private Segment<byte> ticket;

	[Sensitive]
	private Segment<Extension> extensions;

	private IExtensionCollection extensionCollection;

	public NewSessionTicketMessage(HandshakeHeader header, uint lifetime, uint ageAdd, Segment<byte> nonce, Segment<byte> ticket, Segment<Extension> extensions)
		: base(header)
	{
		if (header != null && header.MessageType != HandshakeType.NewSessionTicket)
		{
			throw new ArgumentException(nameof(header));
		}
		// Only the ticket must be non-empty; an empty nonce or an empty extension list is
		// accepted.
		if (ticket.IsEmpty)
		{
			throw new ArgumentException(nameof(ticket));
		}
		ticketLifetime = lifetime;
		ticketAgeAdd = ageAdd;
		ticketNonce = nonce;
		this.ticket = ticket;
		this.extensions = extensions;
		// Built from the stored segment once; the extension query methods below all go through
		// this collection.
		extensionCollection = ExtensionCollection.Create(this.extensions);
	}

	public NewSessionTicketMessage(uint lifetime, uint ageAdd, Segment<byte> nonce, Segment<byte> ticket, Segment<Extension> extensions)
		: this(null, lifetime, ageAdd, nonce, ticket, extensions)
	{
	}

	/// <summary>
	/// Converts a NewSessionTicket value into a message with no extensions; GetTicketData builds
	/// the reverse value from the same four fields.
	/// </summary>
	public NewSessionTicketMessage(NewSessionTicket ticket)
		: this(ticket.Lifetime, ticket.AgeAdd, ticket.Nonce, ticket.Ticket, Segment<Extension>.Empty)
	{
	}

	public uint TicketLifetime
	{
		get
		{
			EnsureNotDisposed();
			return ticketLifetime;
		}
	}

	public uint TicketAgeAdd
	{
		get
		{
			EnsureNotDisposed();
			return ticketAgeAdd;
		}
	}

	public Segment<byte> TicketNonce
	{
		get
		{
			EnsureNotDisposed();
			return ticketNonce;
		}
	}

	public Segment<byte> Ticket
	{
		get
		{
			EnsureNotDisposed();
			return ticket;
		}
	}

	public NewSessionTicket GetTicketData()
	{
		EnsureNotDisposed();
		return new NewSessionTicket(TicketLifetime, TicketAgeAdd, TicketNonce, Ticket);
	}

	public override string GetMessageName()
	{
		EnsureNotDisposed();
		return MessageName;
	}

	public Segment<Extension> Extensions
	{
		get
		{
			EnsureNotDisposed();
			return extensions;
		}
	}

	public IEnumerable<Extension> GetExtensions(ExtensionType extensionType)
	{
		EnsureNotDisposed();
		return extensionCollection.GetExtensions(extensionType);
	}

	public int GetExtensionsLength()
	{
		EnsureNotDisposed();
		return extensionCollection.GetExtensionsLength();
	}

	public bool HasExtension(ExtensionType extensionType)
	{
		EnsureNotDisposed();
		return extensionCollection.HasExtension(extensionType);
	}

	public override string ToString()
	{
		EnsureNotDisposed();
		return TlsMessageWriters.WriteNewSessionTicket(this, new CodeWriter()).ToString();
	}

	protected override int GetBodyLength()
	{
		// The nine fixed bytes are the four-byte lifetime, the four-byte age add and the one-byte
		// nonce length; the two 2s are the length prefixes of the ticket and the extension list.
		// With an 8-byte nonce, a 100-byte ticket and no extension bytes: 9 + 8 + 2 + 100 + 2 + 0
		// = 121.
		return 9 + TicketNonce.Count + 2 + Ticket.Count + 2 + GetExtensionsLength();
	}

	protected override HandshakeType GetMessageType()
	{
		return HandshakeType.NewSessionTicket;
	}

	protected override AsyncResult<StateTransition> Accept(ConnectionState connectionState)
	{
		return connectionState.HandleMessage(this);
	}
}

/// <summary>
/// Pseudo message that starts a server handshake and carries the client handshake settings, from
/// which it answers the two client-certificate mode questions.
/// </summary>
internal class ServerHandshakeStartMessage : HandshakeMessage
{
	private const string MessageName = "ServerHandshakeStart";

	private readonly ClientHandshakeSettings handshakeSettings;

	public ClientHandshakeSettings HandshakeSettings
	{
		get
		{
			EnsureNotDisposed();
			return handshakeSettings;
		}
	}

	public override bool IsPseudoMessage
	{
		get
		{
			EnsureNotDisposed();
			return true;
		}
	}

	public override string GetMessageName()
	{
		EnsureNotDisposed();
		return MessageName;
	}

	public virtual bool AllowsAnyKeyMode()
	{
		EnsureNotDisposed();
		// True only when a provider is present and its ClientCertificateMode is Request or
		// Require; with no provider the fallback gives false.
		return HandshakeSettings.Providers.Match<bool>(provider => provider.ClientCertificateMode == ClientCertificateMode.Request || provider.ClientCertificateMode == ClientCertificateMode.Require, () => false);
	}

	public virtual bool AllowsSpecificKeyMode()
	{
		EnsureNotDisposed();
		// Narrower than AllowsAnyKeyMode: only Require gives true, so Request alone gives false
		// here.
		return HandshakeSettings.Providers.Match<bool>(provider => provider.ClientCertificateMode == ClientCertificateMode.Require, () => false);
	}

	protected override int GetBodyLength()
	{
		return 0;
	}

	protected override HandshakeType GetMessageType()
	{
		return HandshakeType.ServerHandshakeStart;
	}

	protected override AsyncResult<StateTransition> Accept(ConnectionState connectionState)
	{
		return connectionState.HandleMessage(this);
	}

	/// <summary>
	/// Does nothing; the settings object is not disposed with this message.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
	}

	public ServerHandshakeStartMessage(ClientHandshakeSettings handshakeSettings)
	{
		// The settings are required because both mode checks read them without a null check.
		if (handshakeSettings == null)
		{
			throw new ArgumentNullException(nameof(handshakeSettings));
		}
		this.handshakeSettings = handshakeSettings;
	}
}

/// <summary>
/// ServerHello message that also works out, once in its constructor, whether the random marks a
/// HelloRetryRequest, ends in a downgrade marker, and whether a PreSharedKey extension is present.
/// </summary>
internal class ServerHelloMessage : HandshakeMessage, IExtensionCollection
{
	private readonly bool isTls12Downgrade;
	private readonly ProtocolVersion protocolVersion;
	[Sensitive]
	private Segment<byte> random;
	private readonly ushort cipherSuite;
	private readonly byte compressionMethod;
	[Sensitive]
	private Segment<Extension> extensions;
	/// <summary>
	/// These three flags are fixed at construction and are not recomputed later.
	/// </summary>
	private readonly bool isHelloRetryRequest;
	private readonly bool usesPreSharedKey;
	private IExtensionCollection extensionCollection;
	public const string MessageName = "ServerHello";

	public const string HelloRetryRequestName = "HelloRetryRequest";

	public ProtocolVersion ProtocolVersion
	{
		get
		{
			EnsureNotDisposed();
			return protocolVersion;
		}
	}

	public Segment<byte> Random
	{
		get
		{
			EnsureNotDisposed();
			return random;
		}
	}

	[Sensitive]
	private Segment<byte> sessionId;

	public Segment<byte> SessionId
	{
		get
		{
			EnsureNotDisposed();
			return sessionId;
		}
	}

	public ushort CipherSuite
	{
		get
		{
			EnsureNotDisposed();
			return cipherSuite;
		}
	}

	public byte CompressionMethod
	{
		get
		{
			EnsureNotDisposed();
			return compressionMethod;
		}
	}

	public Segment<Extension> Extensions
	{
		get
		{
			EnsureNotDisposed();
			return extensions;
		}
	}

	public IEnumerable<Extension> GetExtensions(ExtensionType extensionType)
	{
		EnsureNotDisposed();
		return extensionCollection.GetExtensions(extensionType);
	}

	public int GetExtensionsLength()
	{
		EnsureNotDisposed();
		return extensionCollection.GetExtensionsLength();
	}

	public bool HasExtension(ExtensionType extensionType)
	{
		EnsureNotDisposed();
		return extensionCollection.HasExtension(extensionType);
	}

	public virtual bool IsHelloRetryRequest
	{
		get
		{
			EnsureNotDisposed();
			return isHelloRetryRequest;
		}
	}

	public bool UsesPreSharedKey
	{
		get
		{
			EnsureNotDisposed();
			return usesPreSharedKey;
		}
	}

	public virtual bool IsTls12Downgrade()
	{
		EnsureNotDisposed();
		return isTls12Downgrade;
	}

	public bool MatchesTls12Marker()
	{
		EnsureNotDisposed();
		return EndsWithMarker(Tls13Constants.DowngradeMarkerTls13);
	}

	public bool MatchesTls11Marker()
	{
		EnsureNotDisposed();
		return EndsWithMarker(Tls13Constants.DowngradeMarkerTls12);
	}

	/// <summary>
	/// Gives the legacy version field only for a plain ServerHello: a HelloRetryRequest, a matched
	/// downgrade marker or a SupportedVersions extension each give None.
	/// </summary>
	public override Optional<ProtocolVersion> GetNegotiatedVersion()
	{
		EnsureNotDisposed();
		return (IsHelloRetryRequest || IsTls12Downgrade() || HasExtension(ExtensionType.SupportedVersions)) ? Optional<ProtocolVersion>.None : MaybeFactory.Some<ProtocolVersion>(ProtocolVersion);
	}

	public override string GetMessageName()
	{
		EnsureNotDisposed();
		// The same class stands for both messages; the name follows the flag computed from the
		// random.
		return !IsHelloRetryRequest ? MessageName : HelloRetryRequestName;
	}

	public override string ToString()
	{
		EnsureNotDisposed();
		return TlsMessageWriters.WriteServerHello(this, new CodeWriter()).ToString();
	}

	protected override int GetBodyLength()
	{
		// The fixed terms are the two-byte version, the session id length byte, the two-byte
		// cipher suite, the compression byte and the two-byte extensions prefix. With a 32-byte
		// random, a 32-byte session id and 46 extension bytes: 2 + 32 + 1 + 32 + 2 + 1 + 2 + 46 =
		// 118.
		return (int)(2U + Random.Count + 1 + SessionId.Count + 2 + 1 + 2 + GetExtensionsLength());
	}

	protected override HandshakeType GetMessageType()
	{
		return HandshakeType.ServerHello;
	}

	protected override AsyncResult<StateTransition> Accept(ConnectionState connectionState)
	{
		return connectionState.HandleMessage(this);
	}

	/// <summary>
	/// This overload takes the cipher suite before the compression method and swaps them when
	/// forwarding; the other constructor takes them in the opposite order, so positional arguments
	/// must match the overload used.
	/// </summary>
	public ServerHelloMessage(ProtocolVersion legacyVersion, Segment<byte> random, Segment<byte> sessionIdEcho, ushort cipherSuite, byte legacyCompressionMethods, Segment<Extension> extensions)
		: this(null, legacyVersion, random, sessionIdEcho, legacyCompressionMethods, cipherSuite, extensions)
	{
	}

	public ServerHelloMessage(HandshakeHeader header, ProtocolVersion legacyVersion, Segment<byte> random, Segment<byte> sessionIdEcho, byte legacyCompressionMethods, ushort cipherSuite, Segment<Extension> extensions)
		: base(header)
	{
		if (header != null && header.MessageType != HandshakeType.ServerHello)
		{
			throw new ArgumentException(nameof(header));
		}
		if (random.IsEmpty)
		{
			throw new ArgumentException(nameof(random));
		}
		protocolVersion = legacyVersion;
		this.random = random;
		sessionId = sessionIdEcho;
		compressionMethod = legacyCompressionMethods;
		this.cipherSuite = cipherSuite;
		this.extensions = extensions;
		extensionCollection = ExtensionCollection.Create(extensions);
		// The random is compared in full with the stored HelloRetryRequest value, so only an exact
		// match sets the flag.
		isHelloRetryRequest = ArrayCopier.AreEqual(Random.ToArray(), Tls13Constants.HelloRetryRequestHash);
		// These checks read Random, so they must stay after random is assigned; either marker
		// match counts as a downgrade.
		isTls12Downgrade = MatchesTls12Marker() || MatchesTls11Marker();
		usesPreSharedKey = extensionCollection.HasExtension(ExtensionType.PreSharedKey);
	}

	/// <summary>
	/// Compares the last marker.Count bytes of the server random with the marker. The constructor
	/// rejects only an empty random, so a random shorter than the marker gives a negative offset
	/// here.
	/// </summary>
	private bool EndsWithMarker(Segment<byte> marker)
	{
		int markerLength = marker.Count;
		Segment<byte> serverRandom = Random;
		int offset = serverRandom.Count - markerLength;
		return ArrayCopier.RangeEquals(serverRandom.ToArray(), offset, marker.ToArray(), 0, markerLength);
	}
}

/// <summary>
/// Pseudo message bundling the parameters chosen for a server handshake with the start message, and
/// owning a KeyShareCollection of KeyExchange objects that it disposes with itself.
/// </summary>
internal class ServerNegotiatedParamsMessage : HandshakeMessage
{
	public const string MessageName = "ServerNegotiatedParams";

	/// <summary>
	/// Created empty in the constructor and filled only through AddExtension; it is separate from
	/// the keyShare argument.
	/// </summary>
	private readonly KeyShareCollection keyShareCollection;

	private readonly HashingAlgorithmId hashAlgorithm;

	private readonly ServerHandshakeStartMessage handshakeStart;

	/// <summary>
	/// Set from the constructor as given; unlike the other Optional arguments it is not replaced
	/// when null.
	/// </summary>
	private readonly Optional<ServerNameExtension> optionalCertificate;

	private readonly Segment<CertificateChain> certificateChain;

	private readonly string serverName;

	private readonly ProtocolVersion protocolVersion;

	public ProtocolVersion ProtocolVersion
	{
		get
		{
			EnsureNotDisposed();
			return protocolVersion;
		}
	}

	private readonly CipherSuite cipherSuite;

	public CipherSuite CipherSuite
	{
		get
		{
			EnsureNotDisposed();
			return cipherSuite;
		}
	}

	private readonly Optional<KeyShareEntry> keyShares;

	public Optional<KeyShareEntry> KeyShares
	{
		get
		{
			EnsureNotDisposed();
			return keyShares;
		}
	}

	public NamedGroup SelectedKeyShareGroup
	{
		get
		{
			EnsureNotDisposed();
			// With no key share, NamedGroup.None is returned as the selected group.
			return KeyShares.Match<NamedGroup>(entry => entry.Group, () => NamedGroup.None);
		}
	}

	private readonly Optional<OfferedPsk> certificateRequest;

	public Optional<OfferedPsk> CertificateRequest
	{
		get
		{
			EnsureNotDisposed();
			return certificateRequest;
		}
	}

	public bool HasCertificateRequest
	{
		get
		{
			EnsureNotDisposed();
			return CertificateRequest.HasValue;
		}
	}

	private readonly Segment<SignatureScheme> pskIdentities;

	public Segment<SignatureScheme> PskIdentities
	{
		get
		{
			EnsureNotDisposed();
			return pskIdentities;
		}
	}

	private readonly Segment<SignatureScheme> pskBinders;

	public Segment<SignatureScheme> PskBinders
	{
		get
		{
			EnsureNotDisposed();
			return pskBinders;
		}
	}

	public override string GetMessageName()
	{
		EnsureNotDisposed();
		return MessageName;
	}

	public override bool IsPseudoMessage
	{
		get
		{
			EnsureNotDisposed();
			return true;
		}
	}

	/// <summary>
	/// Lists the KeyExchange objects added through AddExtension, not the message's TLS extensions.
	/// </summary>
	public IEnumerable<KeyExchange> Extensions
	{
		get
		{
			EnsureNotDisposed();
			return keyShareCollection.KeyShares;
		}
	}

	public HashingAlgorithmId HashAlgorithm
	{
		get
		{
			EnsureNotDisposed();
			return hashAlgorithm;
		}
	}

	public ServerHandshakeStartMessage HandshakeStart
	{
		get
		{
			EnsureNotDisposed();
			return handshakeStart;
		}
	}

	public Optional<ServerNameExtension> OptionalCertificate
	{
		get
		{
			EnsureNotDisposed();
			return optionalCertificate;
		}
	}

	public Segment<CertificateChain> CertificateChain
	{
		get
		{
			EnsureNotDisposed();
			return certificateChain;
		}
	}

	public string ServerName
	{
		get
		{
			EnsureNotDisposed();
			return serverName;
		}
	}

	public virtual bool AllowsAnyKeyMode()
	{
		EnsureNotDisposed();
		// Any key mode is allowed only when no certificate request is present and the start
		// message's settings allow Request or Require.
		return !HasCertificateRequest && HandshakeStart.AllowsAnyKeyMode();
	}

	public virtual bool AllowsSpecificKeyMode()
	{
		EnsureNotDisposed();
		return HandshakeStart.AllowsSpecificKeyMode();
	}

	public void AddExtension(KeyExchange keyExchange)
	{
		EnsureNotDisposed();
		keyShareCollection.AddKeyShare(keyExchange);
	}

	public KeyExchange GetExtension(NamedGroup group)
	{
		EnsureNotDisposed();
		return keyShareCollection.GetKeyShare(group);
	}

	public bool HasExtension(NamedGroup group)
	{
		EnsureNotDisposed();
		return keyShareCollection.HasKeyShare(group);
	}

	public void ClearExtensions()
	{
		EnsureNotDisposed();
		// Disposes the held key exchanges and empties the collection, so GetExtension and
		// HasExtension find nothing afterwards.
		keyShareCollection.DisposeAndClear();
	}

	protected override int GetBodyLength()
	{
		return 0;
	}

	protected override HandshakeType GetMessageType()
	{
		return HandshakeType.ServerNegotiatedParams;
	}

	protected override AsyncResult<StateTransition> Accept(ConnectionState connectionState)
	{
		return connectionState.HandleMessage(this);
	}

	/// <summary>
	/// Runs before the base sets its disposed flag, which is why ClearExtensions can still pass its
	/// disposal check here.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			ClearExtensions();
		}
	}

	public ServerNegotiatedParamsMessage(ProtocolVersion protocolVersion, CipherSuite cipherSuite, HashingAlgorithmId hashAlgorithm, Optional<KeyShareEntry> keyShare, Optional<OfferedPsk> certificateRequest, Segment<SignatureScheme> pskIdentities, Segment<SignatureScheme> pskBinders, ServerHandshakeStartMessage handshakeStart, Optional<ServerNameExtension> optionalCertificate, Segment<CertificateChain> certificateChain, string serverName)
	{
		this.protocolVersion = protocolVersion;
		this.cipherSuite = cipherSuite;
		// Null Optional arguments become None, so KeyShares and CertificateRequest can be matched
		// without a null check.
		keyShares = (((object)keyShare != null) ? keyShare : Optional<KeyShareEntry>.None);
		this.certificateRequest = (((object)certificateRequest != null) ? certificateRequest : Optional<OfferedPsk>.None);
		this.pskIdentities = pskIdentities;
		this.pskBinders = pskBinders;
		keyShareCollection = new KeyShareCollection();
		this.hashAlgorithm = hashAlgorithm;
		this.handshakeStart = handshakeStart;
		this.optionalCertificate = optionalCertificate;
		this.certificateChain = certificateChain;
		// A null server name is stored as an empty string, so ServerName never returns null.
		this.serverName = ((serverName != null) ? serverName : string.Empty);
	}
}
