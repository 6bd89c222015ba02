/*
 * Runs the client side of a Diffie-Hellman exchange over a group chosen by number. It rejects
 * primes below the context's minimum, sends the client public value, and reads the server reply
 * carrying the host key, server value and signature. From these it derives the shared secret. It
 * then writes the session fields in a fixed order, hashes them through the deriver, and throws if
 * the server's signature over that hash does not verify.
 */
using System;
using System.IO;
using Rebex;
using Rebex.Net;
using Rebex.Security.Cryptography;

/// <summary>
/// Diffie-Hellman key exchange with a fixed group.
/// </summary>
internal class KeyExchangeResultWithBlock : KeyExchange
{
	private readonly int group;
	private readonly HashingAlgorithmId hashAlgorithm;

	public KeyExchangeResultWithBlock(int group, string hostKeyAlgorithm, HashingAlgorithmId hashAlgorithm)
		: base(hostKeyAlgorithm)
	{
		this.group = group;
		this.hashAlgorithm = hashAlgorithm;
	}

	public override void Negotiate(SshContext context, byte[] clientVersion, byte[] serverVersion, byte[] clientKexInit, byte[] serverKexInit, out KeyMaterialDeriver deriver, out byte[] exchangeHash, out SshPublicKey hostKey)
	{
		byte[] signature;
		byte[] hostKeyBlob;
		byte[] clientValue;
		byte[] serverValue;

		context.jyq(LogLevel.Debug, "Negotiating key.");
		using (KeyAgreement keyAgreement = new KeyAgreement())
		{
			DiffieHellmanParameters parameters = KeyAgreement.mik(group);
			keyAgreement.mid(parameters);
			int minimumSize = context.ylj.khd;
			int primeSize = keyAgreement.wmu;
			context.jyr(LogLevel.Debug, "Using {0}-bit Diffie-Hellman prime (minimum allowed size is {1} bits).", new object[] { primeSize, minimumSize });
			// The prime size is checked before any packet is sent, so a too-small group aborts the
			// exchange before the client value goes out.
			if (primeSize < minimumSize)
				throw new InvalidOperationException(string.Format("Diffie-Hellman prime size {0} bits is below the minimum allowed size of {1} bits.", primeSize, minimumSize));

			clientValue = ToPositiveMpint(keyAgreement.mhx());
			KeyExchangeEcdhInitPacket initPacket = new KeyExchangeEcdhInitPacket(clientValue);
			context.jyx(initPacket, true);

			byte[] reply = context.jzo(ExchangeSettings.plc);
			HostKeyPacket hostKeyPacket = new HostKeyPacket(reply, 0, reply.Length, TextEncodings.bwo);
			signature = hostKeyPacket.GetSignatureBlob();
			hostKeyBlob = hostKeyPacket.GetHostKeyBlob();
			serverValue = hostKeyPacket.GetServerPublicValue();

			// The shared secret is handed to the deriver's constructor and is not written into the
			// hashed stream below.
			byte[] sharedSecret = ToPositiveMpint(keyAgreement.mjc(serverValue));
			deriver = new HashInput(hashAlgorithm, sharedSecret);
		}

		context.jyq(LogLevel.Debug, "Validating signature.");
		// The server signs a hash of these same fields in this same order, so reordering or
		// dropping one makes signature verification fail.
		MemoryStream stream = new MemoryStream();
		WriteLengthPrefixed(stream, clientVersion);
		WriteLengthPrefixed(stream, serverVersion);
		WriteLengthPrefixed(stream, clientKexInit);
		WriteLengthPrefixed(stream, serverKexInit);
		WriteLengthPrefixed(stream, hostKeyBlob);
		WriteLengthPrefixed(stream, clientValue);
		WriteLengthPrefixed(stream, serverValue);
		exchangeHash = deriver.vwi(stream.ToArray(), null);

		Exception error = VerifyHostKey(hostKeyBlob, exchangeHash, signature, out hostKey);
		if (error != null)
			throw error;
	}
}
