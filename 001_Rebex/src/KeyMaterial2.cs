/*
 * Holds an algorithm id, an optional crypto provider and a public key. It takes ownership of the
 * provider and disposes it on first Dispose. Certificates and PublicKey throw once disposed.
 * AlgorithmId stays readable.
 */
using System;
using Rebex.Security.Cryptography;

internal class KeyMaterial2 : IDisposable {
    private readonly Optional<CryptoProvider> certificates;
    private readonly Segment<byte> publicKey;
    private readonly AsymmetricKeyAlgorithmId keyAlgorithmId;
    private bool disposed;

    public KeyMaterial2(AsymmetricKeyAlgorithmId keyAlgorithmId, Optional<CryptoProvider> certificates, Segment<byte> publicKey) {
        // An empty public key is rejected, with ArgumentNullException rather than
        // ArgumentException.
        if (publicKey.IsEmpty) throw new ArgumentNullException(nameof(publicKey));
        this.keyAlgorithmId = keyAlgorithmId;
        // A null Optional is replaced with None, so later Match calls always have a value to act
        // on.
        this.certificates = certificates ?? Optional<CryptoProvider>.None;
        this.publicKey = publicKey;
        disposed = false;
    }

    public AsymmetricKeyAlgorithmId AlgorithmId => keyAlgorithmId;

    public Optional<CryptoProvider> Certificates {
        get {
            ThrowIfDisposed();
            return certificates;
        }
    }

    public Segment<byte> PublicKey {
        get {
            ThrowIfDisposed();
            return publicKey;
        }
    }

    protected virtual void Dispose(bool disposing) {
        if (disposing) {
            // Reads through the checked getter. This works only because disposed is still false at
            // this point.
            Certificates.Match(provider => provider.Dispose(), () => { });
        }
    }

    public void Dispose() {
        // A second Dispose returns early, so the provider is never disposed twice from here.
        if (disposed) return;
        Dispose(true);
        disposed = true;
    }

    protected virtual void ThrowIfDisposed() {
        if (!disposed) return;
        ThrowHelper.ThrowObjectDisposedException(typeof(KeyMaterial2));
    }
}
