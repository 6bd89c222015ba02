/*
 * Pairs generated key material with the named group it was made for, and owns that material.
 * Disposing it disposes the KeyMaterial2 once. After that, Parameters and NamedGroup throw.
 * AlgorithmId still answers, and Certificates and PublicKey depend on KeyMaterial2's own disposal
 * check.
 */
using System;
using Rebex.Security.Cryptography;

internal class KeyExchange : IDisposable {
    private readonly KeyMaterial2 keyExchange;
    private readonly NamedGroup namedGroup;
    private bool disposed;

    public KeyExchange(KeyMaterial2 keyExchange, NamedGroup namedGroup) {
        this.keyExchange = keyExchange;
        this.namedGroup = namedGroup;
        disposed = false;
    }

    public KeyMaterial2 Parameters {
        get {
            ThrowIfDisposed();
            return keyExchange;
        }
    }

    public NamedGroup NamedGroup {
        get {
            ThrowIfDisposed();
            return namedGroup;
        }
    }

    public AsymmetricKeyAlgorithmId AlgorithmId => keyExchange.AlgorithmId;

    public Optional<CryptoProvider> Certificates => keyExchange.Certificates;

    public Segment<byte> PublicKey => keyExchange.PublicKey;

    protected virtual void Dispose(bool disposing) {
        // Goes through the Parameters getter, which checks disposed. So Dispose must set the flag
        // only after this call, or disposal would throw.
        if (disposing) Parameters.Dispose();
    }

    public void Dispose() {
        // Repeated calls return here, so the material is disposed at most once.
        if (disposed) return;
        Dispose(true);
        disposed = true;
    }

    protected virtual void ThrowIfDisposed() {
        if (!disposed) return;
        ThrowHelper.ThrowObjectDisposedException(typeof(KeyExchange));
    }
}
