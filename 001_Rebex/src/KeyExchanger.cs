/*
 * Drives SSH key exchange in either the client or the server role. NegotiateAlgorithms maps the
 * local and remote KEXINIT packets to client and server and picks every algorithm. It also
 * serializes both packets and hands them, with the version strings, to the key exchange handler.
 * ProcessKexPacket then feeds method packets to that handler. When the handler is done,
 * SendNewKeys derives the keys, sends NEWKEYS and arms a callback that switches the receive codec
 * once the peer's NEWKEYS arrives.
 */
using System;
using Rebex;
using Rebex.Net;
using Rebex.Net.Protocols.Ssh;
using Rebex.Net.Protocols.Ssh.Packets;
using Rebex.Security.Cryptography;

internal class KeyExchanger
{
	private const int NewKeysPacketType = 21;

	private readonly AlgorithmProvider _catalog;

	private readonly ChannelBase4 _channel;

	private readonly ChannelDefaults _mode;

	private byte[] _clientVersion;

	private byte[] _serverVersion;

	private byte[] _serverKexInit;

	private byte[] _clientKexInit;

	private SshCipher _sshCipher;

	private CipherTransform _clientToServerCipher;

	private CipherTransform _serverToClientCipher;

	private MacAlgorithm _clientToServerMac;

	private MacAlgorithm _serverToClientMac;

	private string _clientToServerCompression;

	private string _serverToClientCompression;

	private KeyExchangeAlgorithm _keyExchangeHandler;

	private HashProvider _hashProvider;

	/// <summary>
	/// Set once our NEWKEYS is out; from then on method packets are refused and the peer's NEWKEYS
	/// is accepted.
	/// </summary>
	private bool _newKeysSent;

	/// <summary>
	/// True when the peer announced a guessed first method packet and the guess does not match, so
	/// the next method packet is dropped.
	/// </summary>
	private bool _ignoreGuessedKexPacket;

	private bool _sendExtensionInfo;

	/// <summary>
	/// Installs the receive-side decoder; it is held until the peer's NEWKEYS arrives and is then
	/// cleared.
	/// </summary>
	private Action _onKeyExchangeFinished;

	private string _outboundCompression;

	private byte[] _hash;

	/// <summary>
	/// The latest exchange hash; after a rekey it differs from the channel's SessionIdentifier,
	/// which keeps the first one.
	/// </summary>
	public byte[] SessionId => _hash;

	public KeyExchanger(AlgorithmProvider catalog, ChannelBase4 channel, ChannelDefaults mode)
	{
		_catalog = catalog;
		_channel = channel;
		_mode = mode;
	}

	public KexInitPacket CreateNameLists(string kexName)
	{
		string[] sshKeyType = _catalog.GetKexAlgorithms();
		string[] keyExchanges = _catalog.GetHostKeyAlgorithms();
		string[] macAlgorithms = _catalog.GetEncryptionAlgorithms();
		string[] csharpAlgorithms = _catalog.GetMacAlgorithms(kexName);
		string[] compressions = _catalog.GetCompressionAlgorithms();
		return new KexInitPacket(sshKeyType, keyExchanges, macAlgorithms, csharpAlgorithms, compressions);
	}

	public SshCipher NegotiateAlgorithms(byte[] localVersion, byte[] remoteVersion, KexInitPacket localKexInit, KexInitPacket remoteKexInit)
	{
		KexInitPacket clientInit;
		KexInitPacket serverInit;
		// The exchange hash and every negotiated direction are defined in terms of client and
		// server, not local and remote, so the roles are fixed first.
		if (_mode == ChannelDefaults.Server)
		{
			_clientVersion = remoteVersion;
			_serverVersion = localVersion;
			clientInit = remoteKexInit;
			serverInit = localKexInit;
		}
		else
		{
			_clientVersion = localVersion;
			_serverVersion = remoteVersion;
			clientInit = localKexInit;
			serverInit = remoteKexInit;
		}
		// Both KEXINIT payloads are kept serialized because the exchange hash covers them.
		BigEndianWriter writer = new BigEndianWriter();
		((IPacketWritable)serverInit).Write(writer);
		_serverKexInit = writer.ToByteArray();
		writer.Reset();
		((IPacketWritable)clientInit).Write(writer);
		_clientKexInit = writer.ToByteArray();
		writer.Reset();
		// Each Find call takes the server's packet as receiver and the client's as argument; a
		// null result means no common name and is reported below.
		string kexAlgorithm = serverInit.FindKexAlgorithm(clientInit);
		string hostKeyAlgorithm = serverInit.FindServerHostKeyAlgorithm(clientInit);
		if (hostKeyAlgorithm != null && kexAlgorithm != null)
		{
			_keyExchangeHandler = _channel.CreateNegotiator(kexAlgorithm, hostKeyAlgorithm);
		}
		string clientToServerCipher = serverInit.FindEncryptionClientToServer(clientInit);
		string serverToClientCipher = serverInit.FindEncryptionServerToClient(clientInit);
		string clientToServerMac = serverInit.FindMacClientToServer(clientInit);
		string serverToClientMac = serverInit.FindMacServerToClient(clientInit);
		// The flag is true for the direction this side sends (client-to-server on a client,
		// server-to-client on a server); that cipher later becomes the send codec's encryptor.
		_clientToServerCipher = _catalog.CreateCipher(clientToServerCipher, _mode != ChannelDefaults.Server);
		_serverToClientCipher = _catalog.CreateCipher(serverToClientCipher, _mode == ChannelDefaults.Server);
		// A separate MAC is created only when the cipher is missing or not authenticated; an
		// authenticated cipher gets a null MAC and still passes the MAC check below.
		_clientToServerMac = (_clientToServerCipher == null || !_clientToServerCipher.IsAuthenticated) ? _catalog.CreateMac(clientToServerMac) : null;
		_serverToClientMac = (_serverToClientCipher == null || !_serverToClientCipher.IsAuthenticated) ? _catalog.CreateMac(serverToClientMac) : null;
		_clientToServerCompression = serverInit.FindCompressionClientToServer(clientInit);
		_serverToClientCompression = serverInit.FindCompressionServerToClient(clientInit);
		// The checks run in this order, so when several lists have no match, only the first
		// failure (host key, key exchange, cipher, MAC, compression) is reported.
		if (hostKeyAlgorithm == null)
		{
			throw new SshException(true, true, DisconnectReason.KeyExchangeFailed, "No common host key algorithms.");
		}
		if (kexAlgorithm == null || _keyExchangeHandler == null)
		{
			throw new SshException(true, true, DisconnectReason.KeyExchangeFailed, "No common key exchange algorithms.");
		}
		if (_clientToServerCipher == null || _serverToClientCipher == null)
		{
			throw new SshException(true, true, DisconnectReason.KeyExchangeFailed, "No common cipher algorithms.");
		}
		if ((_clientToServerMac == null && !_clientToServerCipher.IsAuthenticated) || (_serverToClientMac == null && !_serverToClientCipher.IsAuthenticated))
		{
			throw new SshException(true, true, DisconnectReason.KeyExchangeFailed, "No common MAC algorithms.");
		}
		if (_clientToServerCompression == null || _serverToClientCompression == null)
		{
			throw new SshException(true, true, DisconnectReason.KeyExchangeFailed, "No common compression algorithms.");
		}
		// A guess is wrong when either the first key exchange name or the first host key name
		// differs between the two lists, even if the negotiated result would be the same.
		bool guessMismatch = serverInit.FirstKexAlgorithm != clientInit.FirstKexAlgorithm || serverInit.FirstServerHostKeyAlgorithm != clientInit.FirstServerHostKeyAlgorithm;
		// Only the remote side's flag matters here, since only the remote side's guessed packet
		// arrives through ProcessKexPacket.
		_ignoreGuessedKexPacket = remoteKexInit.FirstKexPacketFollows & guessMismatch;
		// A server answers a client's "ext-info-c" with extension info after its first new-keys
		// only (RFC 8308, section 2.4).
		_sendExtensionInfo = _mode == ChannelDefaults.Server && _channel.SessionIdentifier == null && clientInit.HasKexAlgorithm("ext-info-c");
		// This hash serves both the exchange hash and key derivation in SendNewKeys.
		_hashProvider = _catalog.GetKexHashAlgorithm(kexAlgorithm);
		if (_hashProvider == null)
		{
			throw new SshException(false, DisconnectReason.KeyExchangeFailed, "Wrong key exchange algorithms.");
		}
		HashingAlgorithmId hashAlgorithm;
		int minimumKeySize;
		int maximumKeySize;
		string curveName;
		SshKeyExchangeAlgorithm keyExchangeAlgorithm = SshCipher.GetKeyExchangeAlgorithm(kexAlgorithm, out hashAlgorithm, out minimumKeySize, out maximumKeySize, out curveName);
		SshHostKeyAlgorithm hostKeyAlgorithmId = SshCipher.GetHostKeyAlgorithm(hostKeyAlgorithm);
		_sshCipher = new SshCipher(_serverToClientMac, _clientToServerMac, _serverToClientCipher, _clientToServerCipher, keyExchangeAlgorithm, kexAlgorithm, hostKeyAlgorithmId, hostKeyAlgorithm, _serverToClientCompression != "none", _clientToServerCompression != "none");
		_channel.LogFormat(LogLevel.Debug, "Performing key exchange using {0} with {1}.", new object[] { kexAlgorithm, hostKeyAlgorithm });
		// The handler gets the transcript pieces before its first packet arrives, because it
		// builds the exchange hash from them.
		_keyExchangeHandler.Initialize(_hashProvider, _clientVersion, _serverVersion, _clientKexInit, _serverKexInit);
		return _sshCipher;
	}

	private void SendNewKeys()
	{
		CipherSetupState state = new CipherSetupState();
		state.owner = this;
		byte[] sharedSecret = ArrayCopier.Copy(_keyExchangeHandler.SharedSecret);
		_hash = _keyExchangeHandler.ExchangeHash;
		byte[] sessionId = _channel.SessionIdentifier;
		// On the first exchange the channel has no session identifier yet, so the new exchange
		// hash is used; on a rekey, the stored identifier keeps feeding derivation.
		if (sessionId == null)
		{
			sessionId = _hash;
		}
		KeyDerivation keyFactory = new KeyDerivation(new KeyDerivationParameters2(_hashProvider.Algorithm, sharedSecret), _hash, sessionId);
		// The letters follow SSH key derivation: A and B give the client-to-server and
		// server-to-client IVs, C and D the encryption keys, and E and F the integrity keys.
		_clientToServerCipher.SetIV(keyFactory.DeriveKey('A', _clientToServerCipher.IvSize));
		_serverToClientCipher.SetIV(keyFactory.DeriveKey('B', _serverToClientCipher.IvSize));
		_clientToServerCipher.SetKey(keyFactory.DeriveKey('C', _clientToServerCipher.KeySize));
		_serverToClientCipher.SetKey(keyFactory.DeriveKey('D', _serverToClientCipher.KeySize));
		// MAC keys are derived only for directions without an authenticated cipher, which are the
		// only directions where MAC objects were created.
		if (!_clientToServerCipher.IsAuthenticated)
		{
			_clientToServerMac.Key = keyFactory.DeriveKey('E', _clientToServerMac.KeySize);
		}
		if (!_serverToClientCipher.IsAuthenticated)
		{
			_serverToClientMac.Key = keyFactory.DeriveKey('F', _serverToClientMac.KeySize);
		}
		// In both roles, the cipher created for sending lands in inboundCipher, and
		// CreateInboundCipher turns it into the send codec; the outbound fields feed the receive
		// codec.
		if (_mode == ChannelDefaults.Server)
		{
			state.inboundCompression = _serverToClientCompression;
			state.outboundCompression = _clientToServerCompression;
			state.inboundCipher = _serverToClientCipher;
			state.outboundCipher = _clientToServerCipher;
			state.inboundMac = _serverToClientMac;
			state.outboundMac = _clientToServerMac;
		}
		else
		{
			state.inboundCompression = _clientToServerCompression;
			state.outboundCompression = _serverToClientCompression;
			state.inboundCipher = _clientToServerCipher;
			state.outboundCipher = _serverToClientCipher;
			state.inboundMac = _clientToServerMac;
			state.outboundMac = _serverToClientMac;
		}
		NewKeysPacket newKeys = new NewKeysPacket();
		// CreateInboundCipher, which replaces the send codec, is passed along with NEWKEYS instead
		// of being run here.
		_channel.SendPacket(newKeys, state.CreateInboundCipher);
		if (_sendExtensionInfo)
		{
			_channel.SendPacket(new ExtensionInfoPacket(GetPublicKeySignatureAlgorithms()), null);
		}
		_channel.LogFormat(LogLevel.Debug, "Cipher info: {0}", new object[] { _sshCipher });
		// The receive side keeps the old keys until the peer's NEWKEYS arrives, so its switch is
		// only stored here and run by ProcessKexPacket.
		_onKeyExchangeFinished = state.CreateOutboundCipher;
		_outboundCompression = state.outboundCompression;
		_newKeysSent = true;
	}

	/// <summary>
	/// The signature algorithms of the server's list that user authentication accepts for a
	/// public key (the names SshPublicKey.ParseAlgorithm knows).
	/// </summary>
	private static string[] GetPublicKeySignatureAlgorithms()
	{
		return Array.FindAll(AccessPolicy.GetHostKeyAlgorithms(), name => SshPublicKey.ParseAlgorithm(name) != SshHostKeyAlgorithm.None);
	}

	/// <summary>
	/// Message numbers 30 to 49 are the method-specific key exchange range; NEWKEYS, number 21,
	/// finishes the exchange.
	/// </summary>
	internal void ProcessKexPacket(SshPacketType packetType, BigEndianWriter packet)
	{
		try
		{
			if ((int)packetType == NewKeysPacketType)
			{
				// A NEWKEYS that arrives before ours was sent falls through to the
				// unexpected-packet error below.
				if (_newKeysSent)
				{
					new NewKeysPacket(packet);
					_onKeyExchangeFinished();
					// After this, a second NEWKEYS invokes a null delegate and surfaces as a key
					// exchange failure instead of switching codecs again.
					_onKeyExchangeFinished = null;
					return;
				}
			}
			else if (!_newKeysSent && (int)packetType >= 30 && (int)packetType <= 49)
			{
				// Exactly one wrongly guessed packet is dropped, and it is the first method packet
				// that arrives.
				if (_ignoreGuessedKexPacket)
				{
					_ignoreGuessedKexPacket = false;
					return;
				}
				// False from the handler means its part is done; any other result waits for more
				// method packets.
				if (!_keyExchangeHandler.ProcessPacket(packetType, packet))
				{
					SendNewKeys();
				}
				return;
			}
		}
		catch (SshException e)
		{
			// An SshException is rewrapped as is; any other failure becomes a KeyExchangeFailed
			// error with the cause kept as the inner exception.
			throw new SshException(e);
		}
		catch (Exception innerException)
		{
			throw new SshException(false, DisconnectReason.KeyExchangeFailed, "Key exchange failed.", innerException);
		}
		// This is thrown outside the try, so an unexpected packet stays a protocol error and is
		// not rewrapped as a key exchange failure.
		throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet received.");
	}

	/// <summary>
	/// Holds the per-direction choices made in SendNewKeys, plus the owner reference that both
	/// callbacks need to reach the channel and catalog.
	/// </summary>
	private sealed class CipherSetupState
	{
		public CipherTransform inboundCipher;

		public KeyExchanger owner;

		public MacAlgorithm inboundMac;

		public string inboundCompression;

		public CipherTransform outboundCipher;

		public MacAlgorithm outboundMac;

		public string outboundCompression;

		internal void CreateInboundCipher()
		{
			// A level is looked up only for a named compression; "none" gives null.
			int? compressionLevel = inboundCompression != "none" ? owner._catalog.GetCompressionLevel(inboundCompression) : (int?)null;
			// The new encryptor is built on the current send codec and then takes its place.
			ProtocolMessage message = inboundCipher.CreateEncryptor(owner._channel.SendCodec, inboundMac, compressionLevel);
			message.MarkFinished();
			owner._channel.SetSendCodec(message);
		}

		internal void CreateOutboundCipher()
		{
			// The decryptor is built on the current receive codec; compression here is only an
			// on/off flag, with no level.
			ProtocolMessage message = outboundCipher.CreateDecryptor(owner._channel.ReceiveCodec, outboundMac, outboundCompression != "none");
			message.MarkFinished();
			owner._channel.SetReceiveCodec(message);
		}
	}
}
