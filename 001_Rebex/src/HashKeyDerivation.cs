/*
 * Computes a TLS 1.3-style Finished value in two steps. First it derives a finished key from the
 * secret, using the finished label, an empty context and a length taken from the hash algorithm.
 * Then it keys a second hash provider with that key and hashes the transcript hash bytes.
 */
using Rebex.Security.Cryptography;

internal static class HashKeyDerivation {
    public static Segment<byte> DeriveSecret(IHashServiceProvider hashServiceProvider, Clock clock, Secret secret, TranscriptHash transcriptHash, HashingAlgorithmId hashingAlgorithmId) {
        using var hashProvider = hashServiceProvider.CreateHash(hashingAlgorithmId);
        // The first provider is used only inside this derivation. Both providers are disposed when
        // the method returns.
        var finishedKey = clock.DeriveKey(new CipherParameters3(secret, Tls13Constants.FinishedLabel, new ValidatedBytes((Segment<byte>) Defaults.EmptyBytes), (int) HashingAlgorithmIdExtensions.ToHashSettings(hashingAlgorithmId), hashProvider));
        using var hmacProvider = hashServiceProvider.CreateHash(hashingAlgorithmId);
        hmacProvider.Encoding = SignatureEncoding.Asn1;
        // The key must be set before ComputeHash so the result is keyed by the derived finished
        // key.
        hmacProvider.SetKey(finishedKey.Bytes.ToArray());
        return (Segment<byte>) hmacProvider.ComputeHash(transcriptHash.HashBytes.ToArray());
    }
}
