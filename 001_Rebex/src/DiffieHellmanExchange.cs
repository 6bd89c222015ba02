/*
 * Runs the client side of a Diffie-Hellman key exchange over an SSH transport. It loads the group
 * chosen by groupBits into a CryptoProvider and rejects it if the prime is shorter than the
 * transport's configured minimum. It then sends the client public value and parses the server's
 * reply from qdz. The shared value from rfh feeds the verifier, which hashes the concatenated
 * exchange fields into exchangeHash, and mls then checks the server's signature and yields
 * hostKey.
 */
using Rebex.Security.Cryptography;
using Rebex.Net;

internal class DiffieHellmanExchange : KeyExchangeAlgorithm2
{
    private readonly int groupBits;
    private readonly HashingAlgorithmId hashAlgorithm;

    public DiffieHellmanExchange(int groupBits, string name, HashingAlgorithmId hashAlgorithm) : base(name)
    {
        this.groupBits = groupBits;
        this.hashAlgorithm = hashAlgorithm;
    }

    public override void NegotiateAndValidate(SshTransport transport, byte[] clientVersion, byte[] serverVersion, byte[] clientKexInit, byte[] serverKexInit, out SignatureVerifier verifier, out byte[] exchangeHash, out SshPublicKey hostKey)
    {
        byte[] signature;
        byte[] serverHostKey;
        byte[] clientPublic;
        byte[] serverPublic;
        transport.qdb(Rebex.LogLevel.Debug, "Negotiating key.");
        using (CryptoProvider provider = new CryptoProvider())
        {
            var diffieHellmanParameters = CryptoProvider.rep(groupBits);
            provider.ImportParameters(diffieHellmanParameters);
            int minimumBits = transport.szg.tik;
            int primeBits = provider.KeySize;
            transport.qdc(Rebex.LogLevel.Debug, "Using {0}-bit Diffie-Hellman prime (minimum allowed size is {1} bits).", primeBits, minimumBits);
            // Checked before anything is sent, so an undersized group aborts the exchange before
            // the client public value goes out.
            if (primeBits < minimumBits)
                throw new System.InvalidOperationException(string.Format("Diffie-Hellman prime size {0} bits is below the minimum allowed size of {1} bits.", primeBits, minimumBits));
            clientPublic = KeyExchangeAlgorithm2.mlt(provider.rec());
            transport.qdi(new KeyExchangeMessage(clientPublic), true);
            byte[] array = transport.qdz(KeyExchangeMessageType.qfm);
            var replyMessage = new DhKeyExchangeReplyMessage(array, 0, array.Length, CodePageProvider.Ascii);
            signature = replyMessage.GetSignatureBlob();
            serverHostKey = replyMessage.GetHostKey();
            serverPublic = replyMessage.GetServerPublicValue();
            // The shared value is computed while the provider is still open, because the using
            // block disposes it; after that, only the verifier carries the result.
            byte[] array2 = KeyExchangeAlgorithm2.mlt(provider.rfh(serverPublic));
            verifier = new KeyDerivationParameters2(hashAlgorithm, array2);
        }

        transport.qdb(Rebex.LogLevel.Debug, "Validating signature.");
        var memoryStream = new System.IO.MemoryStream();
        // The order of these seven fields is part of the hash input; reordering or dropping one
        // changes exchangeHash, and the signature check in mls then fails.
        KeyExchangeAlgorithm2.mlq(memoryStream, clientVersion);
        KeyExchangeAlgorithm2.mlq(memoryStream, serverVersion);
        KeyExchangeAlgorithm2.mlq(memoryStream, clientKexInit);
        KeyExchangeAlgorithm2.mlq(memoryStream, serverKexInit);
        KeyExchangeAlgorithm2.mlq(memoryStream, serverHostKey);
        KeyExchangeAlgorithm2.mlq(memoryStream, clientPublic);
        KeyExchangeAlgorithm2.mlq(memoryStream, serverPublic);
        exchangeHash = verifier.tvj(memoryStream.ToArray(), null);
        // A non-null result is thrown, so a bad signature ends the exchange; on success mls has
        // set hostKey.
        var error = mls(serverHostKey, exchangeHash, signature, out hostKey);
        if (error != null) throw error;
    }
}
