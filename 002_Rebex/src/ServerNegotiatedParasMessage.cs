/*
 * Holds what a server handshake has settled on: version, cipher suite, hash, an optional key share
 * and pre-shared key binder, signature scheme lists, server name and certificate chains, plus the
 * start message that carried the options. It travels as a pseudo message with an empty body. Key
 * exchange contexts are added after construction into a store that the message creates and owns,
 * and disposing the message with disposing set releases all of them. Client certificate policy is
 * answered here for the binder case and otherwise passed on to the start message.
 */
using System.Collections.Generic;
using Rebex.Security.Cryptography;
using Rebex.Security.Certificates;

internal class ServerNegotiatedParasMessage : HandshakeMessage2
{
	public const string MessageName = "ServerNegotiatedParams";

	/// <summary>
	/// Created empty in the constructor and filled only through AddKeyExchange. Lookups go by
	/// group, and DisposeKeyExchanges or Dispose(true) releases every context it holds.
	/// </summary>
	private readonly KeyShareStore keyExchanges;

	/// <summary>
	/// A negotiated hashing algorithm.
	/// </summary>
	private readonly HashingAlgorithmId hashingAlgorithmId;

	/// <summary>
	/// A settings of the server handshake.
	/// </summary>
	private readonly ServerHandshakeStartMessage startMessage;

	private readonly Optional<ServerNameExtension2> serverName;

	/// <summary>
	/// Certificate chains of the server.
	/// </summary>
	private readonly DataBuffer<CertificateChain> serverCertChain;

	/// <summary>
	/// A negotiated server common name used for the SNI.
	/// </summary>
	private readonly string serverCommonName;

	/// <summary>
	/// A negotiated handshake protocol version.
	/// </summary>
	private readonly ProtocolVersion version;

	/// <summary>
	/// A negotiated cipher suite.
	/// </summary>
	private readonly Tls13CipherSuite cipherSuite;

	/// <summary>
	/// The constructor replaces a null value with None, so readers can call HasValue and MapOr
	/// without a null check. pskBinder gets the same treatment.
	/// </summary>
	private readonly Optional<KeyShareEntry> keyShare;

	private readonly Optional<PskBinderContext> pskBinder;

	private readonly DataBuffer<SignatureScheme> signatureSchemes;

	private readonly DataBuffer<SignatureScheme> certificateSignatureSchemes;

	public ServerNegotiatedParasMessage(
		ProtocolVersion version,
		Tls13CipherSuite cipherSuite,
		HashingAlgorithmId hashingAlgorithmId,
		Optional<KeyShareEntry> keyShare,
		Optional<PskBinderContext> pskBinder,
		DataBuffer<SignatureScheme> signatureSchemes,
		DataBuffer<SignatureScheme> certificateSignatureSchemes,
		ServerHandshakeStartMessage startMessage,
		Optional<ServerNameExtension2> serverName,
		DataBuffer<CertificateChain> serverCertChain,
		string serverHostname)
	{
		this.version = version;
		this.cipherSuite = cipherSuite;
		this.keyShare = keyShare ?? Optional<KeyShareEntry>.None;
		this.pskBinder = pskBinder ?? Optional<PskBinderContext>.None;
		this.signatureSchemes = signatureSchemes;
		this.certificateSignatureSchemes = certificateSignatureSchemes;
		this.keyExchanges = new KeyShareStore();
		this.hashingAlgorithmId = hashingAlgorithmId;
		this.startMessage = startMessage;
		this.serverName = serverName;
		this.serverCertChain = serverCertChain;
		// A null host name becomes an empty string, so ServerCommonName never returns null.
		this.serverCommonName = serverHostname ?? string.Empty;
	}

	public ProtocolVersion NegotiatedVersion
	{
		get
		{
			this.ThrowIfDisposed();
			return this.version;
		}
	}

	public Tls13CipherSuite NegotiatedCipherSuite
	{
		get
		{
			this.ThrowIfDisposed();
			return this.cipherSuite;
		}
	}

	public Optional<KeyShareEntry> KeyShare
	{
		get
		{
			this.ThrowIfDisposed();
			return this.keyShare;
		}
	}

	public ExtensionKind KeyShareGroup
	{
		get
		{
			this.ThrowIfDisposed();
			// Without a key share, the group falls back to ExtensionKind.None rather than
			// throwing.
			return this.KeyShare.MapOr(x => x.Group, () => ExtensionKind.None);
		}
	}

	public Optional<PskBinderContext> PskBinder
	{
		get
		{
			this.ThrowIfDisposed();
			return this.pskBinder;
		}
	}

	public bool HasPskBinder
	{
		get
		{
			this.ThrowIfDisposed();
			return this.PskBinder.HasValue;
		}
	}

	public DataBuffer<SignatureScheme> SignatureSchemes
	{
		get
		{
			this.ThrowIfDisposed();
			return this.signatureSchemes;
		}
	}

	public DataBuffer<SignatureScheme> CertificateSignatureSchemes
	{
		get
		{
			this.ThrowIfDisposed();
			return this.certificateSignatureSchemes;
		}
	}

	public override string GetName()
	{
		this.ThrowIfDisposed();
		return ServerNegotiatedParasMessage.MessageName;
	}

	public override bool IsPseudoMessage
	{
		get
		{
			this.ThrowIfDisposed();
			return true;
		}
	}

	public IEnumerable<KeyExchangeContext> KeyExchanges
	{
		get
		{
			this.ThrowIfDisposed();
			return this.keyExchanges.Keys;
		}
	}

	public HashingAlgorithmId NegotiatedHashingAlorithmId
	{
		get
		{
			this.ThrowIfDisposed();
			return this.hashingAlgorithmId;
		}
	}

	public ServerHandshakeStartMessage StartMessage
	{
		get
		{
			this.ThrowIfDisposed();
			return this.startMessage;
		}
	}

	public Optional<ServerNameExtension2> ServerName
	{
		get
		{
			this.ThrowIfDisposed();
			return this.serverName;
		}
	}

	public DataBuffer<CertificateChain> ServerCertificateChain
	{
		get
		{
			this.ThrowIfDisposed();
			return this.serverCertChain;
		}
	}

	public string ServerCommonName
	{
		get
		{
			this.ThrowIfDisposed();
			return this.serverCommonName;
		}
	}

	/// <summary>
	/// A pre-shared key binder settles the answer as false before the start message is consulted.
	/// Otherwise the kind of the cached state in the start message's options decides.
	/// </summary>
	public virtual bool ClientCertificateVerificationRequired()
	{
		this.ThrowIfDisposed();
		if (this.HasPskBinder) return false;
		return this.StartMessage.ClientCertificateVerificationRequired();
	}

	public virtual bool RenegotiationAlwaysResend()
	{
		this.ThrowIfDisposed();
		return this.StartMessage.RenegotiationAlwaysResend();
	}

	/// <summary>
	/// Contexts added here are owned by the store and released together by DisposeKeyExchanges.
	/// HasKeyExchange can be checked for a group before calling GetKeyExchange.
	/// </summary>
	public void AddKeyExchange(KeyExchangeContext keyExchange)
	{
		this.ThrowIfDisposed();
		this.keyExchanges.AddKey(keyExchange);
	}

	public KeyExchangeContext GetKeyExchange(ExtensionKind group)
	{
		this.ThrowIfDisposed();
		return this.keyExchanges.GetKey(group);
	}

	public bool HasKeyExchange(ExtensionKind group)
	{
		this.ThrowIfDisposed();
		return this.keyExchanges.ContainsGroup(group);
	}

	public void DisposeKeyExchanges()
	{
		this.ThrowIfDisposed();
		this.keyExchanges.DisposeAllKeys();
	}

	protected override int GetBodyLength()
		=> 0;

	protected override AlertDescription2 GetMessageType()
		=> AlertDescription2.UserCanceled;

	protected override TlsResult<StateTransition> AcceptCore(IHandshakeMessage handler)
		=> handler.HandleMessage(this);

	/// <summary>
	/// Only a call with disposing true releases the key exchange contexts; a call with disposing
	/// false leaves them alone.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if (disposing)
			this.DisposeKeyExchanges();
	}
}
