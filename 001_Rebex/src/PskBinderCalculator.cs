using System;

/// <summary>
/// Computes TLS PSK binder values (a.k.a. Finished) derived from an earlier TLS handshake (set of exchanged keys).
/// This class complies with the TLS 1.3 specification:
/// https://tools.ietf.org/html/rfc8446#section-4.2.11.2
/// </summary>
/// <remarks>
/// See the TLS 1.3 specification for more details.
/// </remarks>
internal class PskBinderCalculator : BinderCalculator, IDisposable
{
    // The hash functions to use to compute binder values during a TLS handshake.
    private readonly IHashServiceProvider hashServiceProvider;

    // The key deriver to use to compute binder values during a TLS handshake.
    private readonly Clock deriver;

    // Indicates whether this instance was disposed.
    private bool disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="PskBinderCalculator"/> class.
    /// </summary>
    /// <param name="hashServiceProvider">
    /// The cryptographic hash functions to use to compute binder values during a TLS handshake.
    /// </param>
    /// <param name="deriver">The key deriver to use to compute binder values during a TLS handshake.</param>
    public PskBinderCalculator(IHashServiceProvider hashServiceProvider, Clock deriver)
    {
        if (hashServiceProvider == null)
            throw new ArgumentNullException(nameof(hashServiceProvider));
        if (deriver == null)
            throw new ArgumentNullException(nameof(deriver));

        this.hashServiceProvider = hashServiceProvider;
        this.deriver = deriver;
        this.disposed = false;
    }

    public BinderResult ComputeBinder(Secret baseKey,
        Segment<byte> transcriptRawData,
        Rebex.Security.Cryptography.HashingAlgorithmId hashingAlgorithm)
    {
        CheckIsDisposed();

        // The transcript is hashed first, and the digest is then derived with the base key under
        // the same algorithm.
        if (!baseKey.IsValid)
            throw new ArgumentException(nameof(baseKey));
        if (transcriptRawData.IsEmpty)
            throw new ArgumentException(nameof(transcriptRawData));

        // A new hash service is taken for each call and disposed in finally, even when hashing or
        // derivation throws.
        var hashService = hashServiceProvider.GetHashService(hashingAlgorithm);

        try
        {
            var hash = hashService.ComputeHash(transcriptRawData);
            return new BinderResult(HashKeyDerivation.DeriveSecret(hashServiceProvider, deriver, baseKey,
                hash, hashingAlgorithm));
        }
        finally
        {
            hashService?.Dispose();
        }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // Dispose only sets the flag; the hash provider and deriver are shared and are not
        // released here.
        disposed = true;
    }

    private void CheckIsDisposed()
    {
        if (disposed)
            ThrowHelper.ThrowObjectDisposed(GetType());
    }
}
