/*
 * Runs the server side of an elliptic-curve Diffie-Hellman key exchange, answering one client init
 * packet. It makes an ephemeral key on the configured curve and derives the shared secret from the
 * client's public value. It then hashes the exchange transcript and signs that hash with the host
 * key. The reply carries the host key, the server's public value and the signature. AgreeKey must
 * run before ComputeExchangeHash, because the hash covers the shared secret.
 */
using Rebex.Security.Cryptography;
using Rebex.Net.Protocols.Ssh.Packets;

internal class EcdhKeyExchange3 : KeyExchangeBase
{
	readonly IServerAlgorithms ServerAlgorithms;
	protected readonly ServerSession Transport;
	protected readonly IHostKeySigner KeyProvider;
	readonly string EcdhCurveName;
	readonly int EcdhRawKeySize;

	/// <summary>
	/// Null until AgreeKey runs, and h stays null until ComputeExchangeHash runs, so SharedSecret
	/// and ExchangeHash are empty before HandlePacket.
	/// </summary>
	private byte[] k;
	private byte[] h;
	public override byte[] SharedSecret => k;
	public override byte[] ExchangeHash => h;

	public EcdhKeyExchange3(
		ServerSession transport,
		IServerAlgorithms serverAlgorithms,
		IHostKeySigner keyProvider,
		string ecdhCurveName,
		int ecdhRawKeySize)
	{
		this.Transport = transport;
		this.ServerAlgorithms = serverAlgorithms;
		this.KeyProvider = keyProvider;
		this.EcdhCurveName = ecdhCurveName;
		this.EcdhRawKeySize = ecdhRawKeySize;
	}

	/// <summary>
	/// Returns false after one packet, which KeyExchangeSession.ProcessPacket takes as the end of
	/// the exchange and answers by activating new keys.
	/// </summary>
	public override bool HandlePacket(SshPacketType packetType, PacketWriter reply)
	{
		// client's and server's ephemeral public keys
		KexDhInitPacket p = new KexDhInitPacket(reply);
		byte[] public_part_of_client_ephemeral_key, public_part_of_server_ephemeral_key;
		AgreeKey(p, out public_part_of_client_ephemeral_key, out public_part_of_server_ephemeral_key);

		byte[] host_key = KeyProvider.jlb();
		ComputeExchangeHash(host_key, public_part_of_client_ephemeral_key, public_part_of_server_ephemeral_key);
		// The signature covers the finished exchange hash, so it must come after
		// ComputeExchangeHash.
		byte[] signature = KeyProvider.jlc(ExchangeHash);

		// packet with host public key, server's ephemeral public key, and signature of the exchange hash
		KexDhReplyValuesPacket ecdhPacket = new KexDhReplyValuesPacket(
			host_key,
			public_part_of_server_ephemeral_key,
			signature
		);

		// No follow-up action is passed; the cipher switch is tied to the later NewKeys packet
		// instead.
		Transport.upn(ecdhPacket, null);
		return false;
	}

	protected void AgreeKey(
		KexDhInitPacket packet,
		out byte[] public_part_of_client_ephemeral_key,
		out byte[] public_part_of_server_ephemeral_key)
	{
		// Disposing the agreement leaves only the two public values and the secret in k.
		using (KeyAgreement key = new KeyAgreement())
		{
			key.mim(AsymmetricKeyAlgorithmId.ECDH, EcdhCurveName);
			public_part_of_client_ephemeral_key = packet.GetPublicValue();
			public_part_of_server_ephemeral_key = key.mhx();
			this.k = key.mjc(public_part_of_client_ephemeral_key);
		}
	}

	/// <summary>
	/// Writes the transcript fields in the order shown and hashes them through sessionIdentifier;
	/// any change of order or content changes h and breaks the signature check.
	/// </summary>
	protected void ComputeExchangeHash(
		byte[] host_key,
		byte[] public_part_of_client_ephemeral_key,
		byte[] public_part_of_server_ephemeral_key)
	{
		PacketWriter kh_data = new PacketWriter();
		kh_data.mue(this.serverKexInit);
		kh_data.mue(this.clientKexInit);
		kh_data.mue(this.clientVersion);
		kh_data.mue(this.serverVersion);
		kh_data.mue(host_key);
		kh_data.mue(public_part_of_client_ephemeral_key);
		kh_data.mue(public_part_of_server_ephemeral_key);
		kh_data.muh(this.k);

		this.h = this.sessionIdentifier.fsc(kh_data.mtf());
	}
}
