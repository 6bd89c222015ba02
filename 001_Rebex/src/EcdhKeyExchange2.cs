/*
 * Runs the server side of an elliptic-curve Diffie-Hellman exchange. ProcessPacket reads the
 * client's init value. ExchangeKeys makes a fresh key pair on the configured curve and derives the
 * shared secret. ComputeExchangeHash hashes the handshake transcript, and the host key signs that
 * hash for the reply. The steps must run in this order, because the hash needs the shared secret
 * and the signature needs the hash.
 */
using Rebex.Net.Protocols.Ssh.Packets;
using Rebex.Security.Cryptography;

internal class EcdhKeyExchange2 : KeyExchangeAlgorithm
{
	private readonly AlgorithmProvider _algorithmProvider;

	protected readonly DirectTcpipChannel packetSender;

	protected readonly AsymmetricKeyProvider keyPairProvider;

	private readonly string _curveName;

	private readonly int _bitCount;

	private byte[] _sharedSecret;

	private byte[] _exchangeHash;

	public override byte[] SharedSecret => _sharedSecret;

	public override byte[] ExchangeHash => _exchangeHash;

	public EcdhKeyExchange2(DirectTcpipChannel sender, AlgorithmProvider algorithmProvider, AsymmetricKeyProvider keyProvider, string curveName, int bitCount)
	{
		packetSender = sender;
		_algorithmProvider = algorithmProvider;
		keyPairProvider = keyProvider;
		_curveName = curveName;
		_bitCount = bitCount;
	}

	public override bool ProcessPacket(SshPacketType packetType, BigEndianWriter packet)
	{
		byte[] clientValue;
		byte[] serverValue;
		DhInitValuePacket request = new DhInitValuePacket(packet);
		ExchangeKeys(request, out clientValue, out serverValue);
		byte[] hostKey = keyPairProvider.ExportKey();
		ComputeExchangeHash(hostKey, clientValue, serverValue);
		byte[] signature = keyPairProvider.SignData(ExchangeHash);
		KexReplyPacket reply = new KexReplyPacket(hostKey, serverValue, signature);
		packetSender.SendPacket(reply, null);
		// Returning false tells KeyExchanger that this exchange needs no more packets, so it sends
		// NEWKEYS next.
		return false;
	}

	protected void ExchangeKeys(DhInitValuePacket message, out byte[] clientValue, out byte[] serverValue)
	{
		// The ephemeral key pair lives only inside this using block; its public value and the
		// derived secret are what leave it.
		using (CryptoProvider cryptoProvider = new CryptoProvider())
		{
			cryptoProvider.GenerateKey(AsymmetricKeyAlgorithmId.ECDH, _curveName);
			clientValue = message.GetValue();
			serverValue = cryptoProvider.GetPublicKey();
			_sharedSecret = cryptoProvider.ComputeSecret(clientValue);
		}
	}

	protected void ComputeExchangeHash(byte[] hostKey, byte[] clientValue, byte[] serverValue)
	{
		BigEndianWriter writer = new BigEndianWriter();
		writer.WriteString(clientVersion);
		writer.WriteString(serverVersion);
		writer.WriteString(serverHostKey);
		writer.WriteString(serverKexInit);
		writer.WriteString(hostKey);
		writer.WriteString(clientValue);
		writer.WriteString(serverValue);
		// The shared secret goes in as an mpint, while the other fields are written as
		// length-prefixed strings.
		writer.WriteMpInt(_sharedSecret);
		_exchangeHash = hashProvider.ComputeHash(writer.ToByteArray());
	}
}
