/*
 * Negotiates SSH algorithms from the local and remote init packets, runs the chosen key exchange,
 * and switches ciphers once it ends. NegotiateCipher must come first: it fixes each direction's
 * cipher, MAC and compression, and creates the key exchange object. ProcessPacket then hands
 * messages 30 to 49 to that object until its HandlePacket returns false. ActivateNewKeys then
 * derives keys and sends NewKeys. The outgoing switch happens after that send, and the incoming
 * switch waits for the peer's NewKeys. Role decides which direction counts as local.
 */
using System;

using Rebex;
using Rebex.Net;
using Rebex.Security.Cryptography;
using Rebex.Net.Protocols.Ssh.Packets;

internal class KeyExchangeSession
{
	// parameters
	readonly IServerAlgorithms ServerAlgorithms;
	readonly ConnectionContext Connection;
	readonly EndpointRole Role;
	/// <summary>
	/// Set by NegotiateCipher according to Role, then passed into the key exchange for its hash.
	/// </summary>
	byte[] client_identification, server_identification;
	/// <summary>
	/// Serialized init packets, which also go into the exchange hash.
	/// </summary>
	byte[] client_key_exchange_init, server_key_exchange_init;
	SshCipher cipher;

	// negotiated algorithms
	Cipher encryption_c2s;
	Cipher encryption_s2c;
	AlgorithmName mac_c2s;
	AlgorithmName mac_s2c;
	string compression_c2s;
	string compression_s2c;

	KeyExchangeBase key_exchange;
	HashProvider hash_provider;

	/// <summary>
	/// Once true, ProcessPacket accepts NewKeys and rejects further key exchange messages.
	/// </summary>
	bool new_keys_sent;
	/// <summary>
	/// When true, exactly one incoming key exchange message is dropped.
	/// </summary>
	bool client_guess_wrong;

	/// <summary>
	/// Set by ActivateNewKeys and run once, when the peer's NewKeys arrives.
	/// </summary>
	Action receive_cipher_change;
	string receive_compression;

	public byte[] ExchangeHash { get; private set; }

	public KeyExchangeSession(
		IServerAlgorithms serverAlgorithms,
		ConnectionContext connection,
		EndpointRole role)
	{
		this.ServerAlgorithms = serverAlgorithms;
		this.Connection = connection;
		this.Role = role;
	}

	/// <summary>
	/// clientKeyfileName reaches only the rsv list; the other lists come from ServerAlgorithms
	/// alone.
	/// </summary>
	public KexInitPacket BuildProposal(string clientKeyfileName)
	{
		// ALGORITHMS OFFERED
		string[] hostkey_algs_offered = ServerAlgorithms.rsn();
		string[] compmethods_alg_s_offered = ServerAlgorithms.rsr();
		string[] compmethods_alg_c_offered = ServerAlgorithms.rst();
		string[] encryption_alg_s_offered = ServerAlgorithms.rsv(clientKeyfileName);
		string[] encryption_alg_c_offered = ServerAlgorithms.rsx();

		return new KexInitPacket(
			hostkey_algs_offered,
			compmethods_alg_s_offered,
			compmethods_alg_c_offered,
			encryption_alg_s_offered,
			encryption_alg_c_offered
		);
	}

	public SshCipher NegotiateCipher(byte[] localVersion, byte[] remoteVersion, KexInitPacket localKexInit, KexInitPacket remoteKexInit)
	{
		KexInitPacket server_algs;
		KexInitPacket client_algs;
		if (Role == EndpointRole.Server)
		{
			this.client_identification = remoteVersion;
			this.server_identification = localVersion;
			server_algs = remoteKexInit == null ? null : localKexInit;
			client_algs = remoteKexInit;
		}
		else
		{
			this.client_identification = localVersion;
			this.server_identification = remoteVersion;
			server_algs = remoteKexInit;
			client_algs = localKexInit;
		}

		// Each packet is serialized and its bytes taken before the next is written into the same
		// writer.
		PacketWriter buffer = new PacketWriter();
		buffer.muj(client_algs);
		this.client_key_exchange_init = buffer.mtf();
		buffer.mth();
		buffer.muj(server_algs);
		this.server_key_exchange_init = buffer.mtf();
		buffer.mth();

		// ---- COMPUTE COMMON ELEMENTS ----
		string client_key_exchange_alg = client_algs.NegotiateKexAlgorithm(server_algs);
		string client_server_host_key_alg = client_algs.NegotiateHostKeyAlgorithm(server_algs);
		// With either name missing, key_exchange stays null and the check below throws.
		if (client_server_host_key_alg != null && client_key_exchange_alg != null)
			this.key_exchange = Connection.CreateKeyExchange(client_key_exchange_alg, client_server_host_key_alg);

		string client_server_encryption_alg_c = client_algs.NegotiateEncryptionClientToServer(server_algs);
		string client_server_encryption_alg_s = client_algs.NegotiateEncryptionServerToClient(server_algs);
		string client_server_mac_alg_c = client_algs.NegotiateMacClientToServer(server_algs);
		string client_server_mac_alg_s = client_algs.NegotiateMacServerToClient(server_algs);
		// The second argument is true only for the direction this endpoint encrypts.
		this.encryption_c2s = ServerAlgorithms.rsu(client_server_encryption_alg_c, Role != EndpointRole.Server);
		this.encryption_s2c = ServerAlgorithms.rsu(client_server_encryption_alg_s, Role == EndpointRole.Server);

		// ciphers with integrated authentication need no separate MAC
		this.mac_c2s = (encryption_c2s == null || !encryption_c2s.fkr) ? ServerAlgorithms.rsw(client_server_mac_alg_c) : null;
		this.mac_s2c = (encryption_s2c == null || !encryption_s2c.fkr) ? ServerAlgorithms.rsw(client_server_mac_alg_s) : null;

		this.compression_c2s = client_algs.NegotiateCompressionClientToServer(server_algs);
		this.compression_s2c = client_algs.NegotiateCompressionServerToClient(server_algs);

		if (client_server_host_key_alg == null)
		{
			throw new SshException2(true, true, DisconnectReason.khr, "No common host key algorithms.");
		}
		if (client_key_exchange_alg == null || key_exchange == null)
		{
			throw new SshException2(true, true, DisconnectReason.khr, "No common key exchange algorithms.");
		}
		if (encryption_c2s == null || encryption_s2c == null)
		{
			throw new SshException2(true, true, DisconnectReason.khr, "No common cipher algorithms.");
		}
		// A null MAC is accepted only when that direction's cipher has integrated authentication;
		// encryption_c2s and encryption_s2c are known non-null here.
		if ((mac_c2s == null && !encryption_c2s.fkr) || (mac_s2c == null && !encryption_s2c.fkr))
		{
			throw new SshException2(true, true, DisconnectReason.khr, "No common MAC algorithms.");
		}
		if (compression_c2s == null || compression_s2c == null)
		{
			throw new SshException2(true, true, DisconnectReason.khr, "No common compression algorithms.");
		}

		// a guessed first key exchange packet is ignored when the guess was wrong
		bool guess_wrong = client_algs.KexAlgorithm != server_algs.KexAlgorithm || client_algs.HostKeyAlgorithm != server_algs.HostKeyAlgorithm;
		// The flag comes from the remote packet whatever this endpoint's role.
		this.client_guess_wrong = remoteKexInit.FirstKexPacketFollows && guess_wrong;

		this.hash_provider = ServerAlgorithms.rso(client_key_exchange_alg);

		if (hash_provider == null)
		{
			throw new SshException2(false, DisconnectReason.khr, "Wrong key exchange algorithms.");
		}

		SshKeyExchangeAlgorithm ssh_key_exchange_alg = SshCipher.vrj(
			client_key_exchange_alg,
			out HashingAlgorithmId hash_id,
			out int hash_output_size,
			out int key_derivative_length,
			out string key_exchange_detail);

		SshHostKeyAlgorithm host_key_alg = SshCipher.vrk(client_server_host_key_alg);

		// Only the name "none" turns compression off for a direction. Note the order:
		// server-to-client values come before client-to-server ones.
		this.cipher = new SshCipher(
			mac_s2c,
			mac_c2s,
			encryption_s2c,
			encryption_c2s,
			ssh_key_exchange_alg,
			client_key_exchange_alg,
			host_key_alg,
			client_server_host_key_alg,
			compression_s2c != "none",
			compression_c2s != "none");

		Connection.upk(LogLevel.Debug, "Performing key exchange using {0} with {1}.", new object[] { client_key_exchange_alg, client_server_host_key_alg });

		// Hands the key exchange every transcript value it hashes, so it must follow the
		// serialization above.
		this.key_exchange.Initialize(
			hash_provider,
			client_identification,
			server_identification,
			this.client_key_exchange_init,
			this.server_key_exchange_init);

		return this.cipher;
	}

	/// <summary>
	/// On the first exchange, Connection.ckg is null, so the session id becomes this exchange hash.
	/// Later exchanges keep the existing id. SSH key derivation letters A to F select the IV,
	/// encryption key and integrity key for each direction. Their lengths come from each cipher's
	/// or MAC's own properties.
	/// </summary>
	private void ActivateNewKeys()
	{
		PendingCipherChange change = new PendingCipherChange();
		change.Owner = this;
		byte[] K = BufferUtil.dca(this.key_exchange.SharedSecret);
		this.ExchangeHash = this.key_exchange.ExchangeHash;
		byte[] session_id = Connection.ckg;
		if (session_id == null)
			session_id = this.ExchangeHash;

		SessionKeys keys = new SessionKeys(new HashInput(hash_provider.xbl, K), this.ExchangeHash, session_id);

		encryption_c2s.ofz(keys.hln('A', encryption_c2s.fkt));
		encryption_s2c.ofz(keys.hln('B', encryption_s2c.fkt));
		encryption_c2s.ofy(keys.hln('C', encryption_c2s.fks));
		encryption_s2c.ofy(keys.hln('D', encryption_s2c.fks));

		// mac_c2s and mac_s2c are null for ciphers with integrated authentication, so their keys
		// are derived only otherwise.
		if (!encryption_c2s.fkr)
			mac_c2s.cal = keys.hln('E', mac_c2s.cai);
		if (!encryption_s2c.fkr)
			mac_s2c.cal = keys.hln('F', mac_s2c.cai);

		// The outbound side is the one this endpoint sends on. CipherName carries the outbound
		// compression name and CompressionName the inbound one.
		if (Role == EndpointRole.Server)
		{
			change.CipherName = compression_s2c;
			change.CompressionName = compression_c2s;
			change.Cipher = encryption_s2c;
			change.OtherCipher = encryption_c2s;
			change.Mac = mac_s2c;
			change.OtherMac = mac_c2s;
		}
		else
		{
			change.CipherName = compression_c2s;
			change.CompressionName = compression_s2c;
			change.Cipher = encryption_c2s;
			change.OtherCipher = encryption_s2c;
			change.Mac = mac_c2s;
			change.OtherMac = mac_s2c;
		}

		NewKeysPacket2 new_keys = new NewKeysPacket2();
		// The outgoing cipher switches only when SendCipherChange runs, after NewKeys goes out;
		// the incoming switch is stored for the peer's NewKeys.
		Connection.upn(new_keys, new Action(change.SendCipherChange));
		Connection.upk(LogLevel.Debug, "Cipher info: {0}", new object[] { cipher });
		this.receive_cipher_change = new Action(change.ReceiveCipherChange);
		this.receive_compression = change.CompressionName;
		this.new_keys_sent = true;
	}

	internal void ProcessPacket(SshPacketType packetType, PacketWriter packet)
	{
		try
		{
			// A NewKeys before our own was sent falls through to the unexpected-packet error.
			if (packetType == SshPacketType.NewKeys)
			{
				if (this.new_keys_sent)
				{
					// The parsed packet is discarded; only building it matters, and any exception
					// it raises is wrapped below.
					new NewKeysPacket2(packet);
					this.receive_cipher_change();
					this.receive_cipher_change = null;
					return;
				}
			}
			else if (!this.new_keys_sent && (int)packetType >= 30 && (int)packetType <= 49)
			{
				// Example: the peer guessed wrong and sends message 30 early; that packet is
				// dropped, the flag clears, and the next 30 reaches the key exchange.
				if (this.client_guess_wrong)
				{
					this.client_guess_wrong = false;
					return;
				}
				if (!this.key_exchange.HandlePacket(packetType, packet))
					ActivateNewKeys();
				return;
			}
		}
		catch (SshException2 ex)
		{
			throw new SshException2(ex);
		}
		catch (Exception ex)
		{
			throw new SshException2(false, DisconnectReason.khr, "Key exchange failed.", ex);
		}
		// Outside the try block, so this error is not rewrapped.
		throw new SshException2(true, DisconnectReason.khq, "Unexpected packet received.");
	}

	/// <summary>
	/// Holds both directions' choices so that two delegates can apply them at different times.
	/// </summary>
	private sealed class PendingCipherChange
	{
		public Cipher Cipher;
		public KeyExchangeSession Owner;
		public AlgorithmName Mac;
		public string CipherName;
		public Cipher OtherCipher;
		public AlgorithmName OtherMac;
		public string CompressionName;

		internal void SendCipherChange()
		{
			CipherEngine engine = Owner.Connection.ckq;
			int? compression_level = null;
			// The compression level is looked up only for real compression; otherwise it stays
			// null.
			if (CipherName != "none")
				compression_level = Owner.ServerAlgorithms.rsy(CipherName);
			CipherEngine encryptor = Cipher.oge(engine, Mac, compression_level);
			encryptor.tax();
			Owner.Connection.upl(encryptor);
		}

		internal void ReceiveCipherChange()
		{
			// The inbound side passes only a compression on/off flag, not a level.
			CipherEngine decryptor = OtherCipher.ogd(Owner.Connection.ckr, OtherMac, CompressionName != "none");
			decryptor.tax();
			Owner.Connection.upm(decryptor);
		}
	}
}
