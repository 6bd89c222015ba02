/*
 * Runs the client side of an SSH elliptic-curve Diffie-Hellman key exchange on the configured
 * curve: it sends an ephemeral public key, reads the server's reply and derives the shared secret.
 * Which key material deriver is used depends on whether the agreement hands back a raw secret. The
 * exchange hash is then built from the handshake values, and the server's signature over it is
 * checked against the host key. With the CNG deriver a failed check gets one retry under a second
 * setting before the error is thrown.
 */
using Rebex.Net;
using Rebex.Security.Cryptography;
using System.IO;

/// <summary>
/// ECDH key negotiation preferring the MS CNG key material deriver.
/// </summary>
internal class EcdhKeyExchange2 : KeyExchange {

	private readonly string curveName;
	private readonly HashingAlgorithmId hashAlgorithm;
	private readonly int keySize;

	public EcdhKeyExchange2(string name, string curve, HashingAlgorithmId hashAlgorithm, int keySize) : base(name) {
		curveName = curve;
		this.hashAlgorithm = hashAlgorithm;
		this.keySize = keySize;
	}

	public override void Negotiate(SshContext context, byte[] clientVersion, byte[] serverVersion, byte[] clientKexInit, byte[] serverKexInit, out KeyMaterialDeriver deriver, out byte[] exchangeHash, out SshPublicKey hostKey) {
		context.jyq(Rebex.LogLevel.Debug, "Negotiating key.");
		//
		KeyAgreement agreement = new KeyAgreement();
		agreement.min(AsymmetricKeyAlgorithmId.ECDH, curveName, 0);
		byte[] clientPublicKey = agreement.mhx();								// first get the clients public key
		KeyExchangeDhInitPacket initPacket = new KeyExchangeDhInitPacket(clientPublicKey);
		context.jyx(initPacket, true);
		byte[] reply = context.jzo(ExchangeSettings.plc);
		ServerKeyExchangePacket replyPacket = new ServerKeyExchangePacket(reply, 0, reply.Length, TextEncodings.bwo);
		byte[] hostKeyBlob = replyPacket.GetHostKeyBlob();
		byte[] serverPublicKey = replyPacket.GetServerPublicValue();
		byte[] signature = replyPacket.GetSignature();
		byte[] sharedSecret = agreement.mjb(serverPublicKey);					// now get the big number shared secret
		// A null raw secret sends the agreement to the CNG deriver, which keeps it, so it is
		// nulled here rather than disposed.
		if (sharedSecret == null) {
			DerivedKey derivedKey = agreement.mjd(serverPublicKey);
			deriver = new CngKeyMaterialDeriver(derivedKey, agreement, hashAlgorithm);
			agreement = null;
		} else {
			byte[] secret = BufferUtil.dca(sharedSecret);
			deriver = new HashInput(hashAlgorithm, secret);
			agreement.Dispose();
		}
		//
		context.jyq(Rebex.LogLevel.Debug, "Validating signature.");
		//
		MemoryStream hashInput = new MemoryStream();
		// These are the SSH ECDH exchange-hash fields, and they must stay in this order for the
		// server's signature to match.
		svz(hashInput, clientVersion); // C_VERSION
		svz(hashInput, serverVersion); // S_VERSION
		svz(hashInput, clientKexInit); // C_KEXINIT
		svz(hashInput, serverKexInit); // S_KEXINIT
		svz(hashInput, hostKeyBlob); // Server host key
		svz(hashInput, clientPublicKey); // Client public key
		svz(hashInput, serverPublicKey); // Server public key
		//
		CngKeyMaterialDeriver cngDeriver = deriver as CngKeyMaterialDeriver;
		if (cngDeriver != null) {
			context.jyq(Rebex.LogLevel.Debug, "Using MS CNG key material deriver.");
			// Rounds the key size up to whole bytes, so 521 bits gives (521+7)/8 = 66.
			int length = (keySize + 7) / 8;
			cngDeriver.vwh(length, -1);
			exchangeHash = deriver.vwi(hashInput.ToArray(), null);
			// A null result means the signature verified and hostKey is set.
			if (swb(hostKeyBlob, exchangeHash, signature, out hostKey) == null)
				return;
			cngDeriver.vwh(length, 0); // retry with a big number of clearly positive value
		}
		// The HashInput path computes its only hash here, while the CNG path reaches this point
		// only for its retry.
		exchangeHash = deriver.vwi(hashInput.ToArray(), null);
		//
		SshException error = swb(hostKeyBlob, exchangeHash, signature, out hostKey);
		if (error == null)
			return;
		if (cngDeriver != null) {
			context.jyq(Rebex.LogLevel.Info, "Signature validation failed, possibly due to unsuitable key material deriver.");
			// Tags the error so callers can tell that the CNG deriver was in use.
			error.hff = "MicrosoftKeyDeriver";
		}
		throw error;
	}

}
