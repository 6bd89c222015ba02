/*
 * Performs an elliptic-curve Diffie-Hellman exchange on curveName and validates the server's
 * signed reply. When rfg returns bytes, they become the shared secret and the provider is
 * disposed. Otherwise the provider stays alive inside a CngSignatureVerifier built from rfi. The
 * exchange hash covers the same seven fields as the plain Diffie-Hellman exchange. On the CNG
 * path, the hash and signature check are tried with two glt settings before the error is thrown.
 */
using System.IO;
using Rebex.Net;
using Rebex.Security.Cryptography;

internal class EcdhKeyExchange3 : KeyExchangeAlgorithm2
{
    private readonly string curveName;
    private readonly HashingAlgorithmId hashAlgorithm;
    private readonly int keyBits;

    public EcdhKeyExchange3(string name, string curveName, HashingAlgorithmId hashAlgorithm, int keyBits) : base(name)
    {
        this.curveName = curveName;
        this.hashAlgorithm = hashAlgorithm;
        this.keyBits = keyBits;
    }

    public override void NegotiateAndValidate(SshTransport transport, byte[] clientVersion, byte[] serverVersion, byte[] clientKexInit, byte[] serverKexInit, out SignatureVerifier verifier, out byte[] exchangeHash, out SshPublicKey hostKey)
    {
        byte[] clientPublic;
        byte[] signature;
        byte[] serverHostKey;
        byte[] serverPublic;
        transport.qdb(Rebex.LogLevel.Debug, "Negotiating key.");
        var provider = new CryptoProvider();
        provider.res(AsymmetricKeyAlgorithmId.ECDH, curveName, 0);
        clientPublic = provider.rec();
        transport.qdi(new KeyExchangeDataMessage(clientPublic), true);
        var array5 = transport.qdz(KeyExchangeMessageType.qfm);

        var replyMessage = new KeyExchangeReplyBaseMessage(array5, 0, array5.Length, CodePageProvider.Ascii);
        serverHostKey = replyMessage.GetHostKey();
        serverPublic = replyMessage.GetServerPublicValue();
        signature = replyMessage.GetSignature();

        byte[] array6 = provider.rfg(serverPublic);

        // A null result selects the second path. The provider is disposed only on the first path,
        // because the CngSignatureVerifier keeps using it.
        if (array6 != null)
        {
            verifier = new KeyDerivationParameters2(hashAlgorithm, ArrayCopier.kze(array6));
            provider.Dispose();
        }
        else
        {
            var derivation = provider.rfi(serverPublic);
            verifier = new CngSignatureVerifier(derivation, provider, hashAlgorithm);
        }

        transport.qdb(Rebex.LogLevel.Debug, "Validating signature.");
        var memoryStream = new MemoryStream();
        KeyExchangeAlgorithm2.mlq(memoryStream, clientVersion);
        KeyExchangeAlgorithm2.mlq(memoryStream, serverVersion);
        KeyExchangeAlgorithm2.mlq(memoryStream, clientKexInit);
        KeyExchangeAlgorithm2.mlq(memoryStream, serverKexInit);
        KeyExchangeAlgorithm2.mlq(memoryStream, serverHostKey);
        KeyExchangeAlgorithm2.mlq(memoryStream, clientPublic);
        KeyExchangeAlgorithm2.mlq(memoryStream, serverPublic);
        var cngVerifier = verifier as CngSignatureVerifier;
        if (cngVerifier != null)
        {
            transport.qdb(Rebex.LogLevel.Debug, "Using MS CNG key material deriver.");
            // Key length rounded up to whole bytes: keyBits 256 gives (256+7)/8 = 32, and keyBits
            // 521 gives 528/8 = 66.
            int num = (keyBits + 7) / 8;
            // The first attempt passes -1; if the signature verifies, the method returns at once
            // with hostKey set.
            cngVerifier.glt(num, -1);
            exchangeHash = verifier.tvj(memoryStream.ToArray(), null);
            if (mls(serverHostKey, exchangeHash, signature, out hostKey) == null)
            {
                return;
            }
            // After a failed check the setting switches to 0, and control falls through to the
            // shared hash-and-verify below as the second attempt.
            cngVerifier.glt(num, 0);
        }

        // On the rfg path this is the only attempt; on the CNG path it reruns tvj under the new
        // glt setting.
        exchangeHash = verifier.tvj(memoryStream.ToArray(), null);
        SshException error = mls(serverHostKey, exchangeHash, signature, out hostKey);
        if (error == null)
        {
            return;
        }
        if (cngVerifier != null)
        {
            transport.qdb(Rebex.LogLevel.Info, "Signature validation failed, possibly due to unsuitable key material deriver.");
            // Setting wwj tags the thrown error, marking the failure as one that occurred with the
            // CNG key material deriver in use.
            error.wwj = "MicrosoftKeyDeriver";
        }

        throw error;
    }
}
