/*
 * Creates a fresh key pair for a named group. It looks up the group's parameters in
 * NamedGroupTable, which throws NotSupportedException for unlisted groups. Groups flagged as
 * algorithm-based get a Diffie-Hellman key from DhGroups parameters. All others get a key
 * generated from the algorithm id and the parameter string. Disposal only marks the factory, after
 * which CreateExchange throws ObjectDisposedException.
 */
using System;
using Rebex.Security.Cryptography;

internal class KeyExchangeFactory : KeyDerivation2, IDisposable {
    private bool disposed;

    public KeyExchangeFactory() => disposed = false;

    public KeyExchange CreateExchange(NamedGroup namedGroup) {
        ThrowIfDisposed();
        var context = NamedGroupTable.GetGroupParameters(namedGroup);
        var provider = new CryptoProvider();
        var algorithmId = context.AlgorithmId;
        if (context.IsAlgorithmBased) {
            // A listed group still fails here with ProtocolViolationException if DhGroups has no
            // parameters for it.
            if (!DhGroups.IsKnown(namedGroup)) throw new ProtocolViolationException("Unsupported group.");
            provider.GenerateDhKey(DhGroups.GetParameters(namedGroup));
        } else {
            provider.GenerateKey(algorithmId, (string) context.KeyParameters);
        }

        // An empty provider is recorded as None, so KeyMaterial2 won't try to dispose it later.
        var certificates = provider.IsEmpty ? Optional<CryptoProvider>.None : (Optional<CryptoProvider>) provider;
        // The algorithm id comes from the provider, not from the table context. The public key
        // must be non-empty or KeyMaterial2's constructor throws.
        return new KeyExchange(new KeyMaterial2(provider.AlgorithmId, certificates, (Segment<byte>) provider.GetPublicKey()), namedGroup);
    }

    public void Dispose() {
        if (disposed) return;
        DisposeManaged(true);
        disposed = true;
    }

    protected void DisposeManaged(bool disposing) {
    }

    protected virtual void ThrowIfDisposed() {
        if (!disposed) return;
        ThrowHelper.ThrowObjectDisposedException(GetType());
    }
}
