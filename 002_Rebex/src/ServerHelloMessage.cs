/*
 * Represents a server hello, which counts as a retry request when its random value equals a fixed
 * label. Constructor inputs are stored as given, and three flags are derived once from them: retry
 * request, downgrade (the random ends in either marker), and pre-shared key support (the extension
 * list has that entry). Those flags drive the message name and the version that
 * GetSupportedVersions reports. Extension queries go to a collection built from the extension
 * list, and every public member checks disposal first.
 */
using System;
using System.Collections.Generic;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal class ServerHelloMessage : HandshakeMessage2, IExtensionCollection
{
	public const string MessageName = "ServerHello";
	public const string RetryRequestMessageName = "HelloRetryRequest";

	private readonly bool isDowngradeResponse;

	[Persisted]
	private DataBuffer<byte> sessionId;

	private readonly ProtocolVersion legacyVersion;

	[Persisted]
	private DataBuffer<byte> random;

	private readonly ushort cipherSuite;

	private readonly byte namedGroups;

	[Persisted]
	private DataBuffer<Extension> extensions;

	private readonly bool isHelloRetryRequest;

	private readonly bool hasPskSupport;

	private IExtensionCollection extensionCollection;

	public ServerHelloMessage(
		MessageHeader header,
		ProtocolVersion legacyVersion,
		DataBuffer<byte> random,
		DataBuffer<byte> sessionId,
		byte namedGroups,
		ushort cipherSuite,
		DataBuffer<Extension> extensions)
		: base(header)
	{
		// A null header means a locally built message, while a parsed one must carry the type
		// GetMessageType returns. The random must be non-empty because the flags computed below
		// read it.
		if (header != null && header.MessageType != AlertDescription2.BadRecordMac)
			throw new ArgumentException("header");
		if (!random.IsNotEmpty) throw new ArgumentException("random");

		this.legacyVersion = legacyVersion;
		this.random = random;
		this.sessionId = sessionId;
		this.namedGroups = namedGroups;
		this.cipherSuite = cipherSuite;
		this.extensions = extensions;

		// The collection has to exist before hasPskSupport is computed, and the random must
		// already be assigned before the marker checks, since both read through the properties.
		this.extensionCollection = ExtensionList.Create(extensions);

		// The whole random is compared with the retry label, while downgrade detection compares
		// only its tail through CheckMarker.
		this.isHelloRetryRequest = BufferUtil.AreEqual(this.Random.GetBuffer(), Tls13Labels.HelloRetryRequestHash);
		this.isDowngradeResponse = this.IsTls12DowngradeResponse() || this.IsTls11DowngradeResponse();
		this.hasPskSupport = this.extensionCollection.Contains(ExtensionType.PreSharedKey);
	}

	/// <summary>
	/// This constructor takes cipherSuite before namedGroups, the opposite order to the main
	/// constructor. The named arguments keep each value in its own field.
	/// </summary>
	public ServerHelloMessage(
		ProtocolVersion legacyVersion,
		DataBuffer<byte> random,
		DataBuffer<byte> sessionId,
		ushort cipherSuite,
		byte namedGroups,
		DataBuffer<Extension> extensions)
		: this(
			header: null,
			legacyVersion: legacyVersion,
			random: random,
			sessionId: sessionId,
			namedGroups: namedGroups,
			cipherSuite: cipherSuite,
			extensions: extensions)
	{
	}

	public ProtocolVersion LegacyVersion
	{
		get
		{
			this.ThrowIfDisposed();
			return this.legacyVersion;
		}
	}

	public DataBuffer<byte> Random
	{
		get
		{
			this.ThrowIfDisposed();
			return this.random;
		}
	}

	public DataBuffer<byte> SessionId
	{
		get
		{
			this.ThrowIfDisposed();
			return this.sessionId;
		}
	}

	public ushort CipherSuite
	{
		get
		{
			this.ThrowIfDisposed();
			return this.cipherSuite;
		}
	}

	public byte NamedGroups
	{
		get
		{
			this.ThrowIfDisposed();
			return this.namedGroups;
		}
	}

	public DataBuffer<Extension> Extensions
	{
		get
		{
			this.ThrowIfDisposed();
			return this.extensions;
		}
	}

	public IEnumerable<Extension> FindExtensions(ExtensionType type)
	{
		this.ThrowIfDisposed();
		return this.extensionCollection.FindExtensions(type);
	}

	public int Count()
	{
		this.ThrowIfDisposed();
		return this.extensionCollection.Count();
	}

	public bool Contains(ExtensionType type)
	{
		this.ThrowIfDisposed();
		return this.extensionCollection.Contains(type);
	}

	public virtual bool IsHelloRetryRequest
	{
		get
		{
			this.ThrowIfDisposed();
			return this.isHelloRetryRequest;
		}
	}

	public bool HasPskSupport
	{
		get
		{
			this.ThrowIfDisposed();
			return this.hasPskSupport;
		}
	}

	public virtual bool IsDowngradeResponse()
	{
		this.ThrowIfDisposed();
		return this.isDowngradeResponse;
	}

	public bool IsTls12DowngradeResponse()
	{
		this.ThrowIfDisposed();
		return this.CheckMarker(Tls13Labels.Tls12DowngradeMarker);
	}

	public bool IsTls11DowngradeResponse()
	{
		this.ThrowIfDisposed();
		return this.CheckMarker(Tls13Labels.Tls11DowngradeMarker);
	}

	public override Optional<ProtocolVersion> GetSupportedVersions()
	{
		this.ThrowIfDisposed();
		// Retry requests and downgrade responses yield no version, and so does a message carrying
		// a SupportedVersions extension. Only a plain hello without that extension yields its
		// legacy version.
		if (this.IsHelloRetryRequest || this.IsDowngradeResponse()) return Optional<ProtocolVersion>.None;
		if (this.Contains(ExtensionType.SupportedVersions)) return Optional<ProtocolVersion>.None;
		return ListFactory.Some<ProtocolVersion>(this.LegacyVersion);
	}

	public override string GetName()
	{
		this.ThrowIfDisposed();
		if (!this.IsHelloRetryRequest) return ServerHelloMessage.MessageName;
		return ServerHelloMessage.RetryRequestMessageName;
	}

	public override string ToString()
	{
		this.ThrowIfDisposed();
		return HandshakeMessages.WriteServerHello(this, new CodeWriter()).ToString();
	}

	protected override TlsResult<StateTransition> AcceptCore(IHandshakeMessage handler)
		=> handler.HandleMessage(this);

	/// <summary>
	/// namedGroups has no term here. For example, a 32-byte random, a 32-byte session id and a
	/// Count() of 0 give 2 + 32 + 1 + 32 + 2 + 1 + 2 + 0 = 72.
	/// </summary>
	protected override int GetBodyLength()
		// 2 bytes         for ProtocolVersion
		// 32 bytes        for Random
		// 1 byte          for LegacySessionIdLength
		// $(n) bytes      for LegacySessionId
		// 2 bytes         for CipherSuite
		// 1 byte          for LegacyCompressionMethod
		// 2 bytes         for ExtensionsLength
		// $(n) bytes      for Extensions
		=> 2 + this.Random.VectorLength + 1 + this.SessionId.VectorLength + 2 + 1 + 2 + this.Count();

	protected override AlertDescription2 GetMessageType() => AlertDescription2.BadRecordMac;

	/// <summary>
	/// Compares the last c bytes of the random with the marker. With a 32-byte random and an 8-byte
	/// marker, l is 24 and bytes 24 through 31 are checked.
	/// </summary>
	private bool CheckMarker(DataBuffer<byte> marker)
	{
		var c = marker.VectorLength;
		var l = this.Random.VectorLength - c;

		return BufferUtil.RangeEquals(this.Random.GetBuffer(), l, marker.GetBuffer(), 0, c);
	}
}
