using System;
using Rebex.Security.Cryptography;

/// <summary>
/// This class computes PSK binder values.
/// </summary>
internal class PskBinderCalculator : PskBinderDeriverBase, IDisposable
{

    #region Fields
    /// <summary>
    /// Used twice: once to hash the transcript, and again inside the key derivation.
    /// </summary>
    private readonly HashServiceProvider _hashServiceProvider;
    private readonly Deriver _deriver;
    private bool _isDisposed;
    #endregion

    #region Constructor
    /// <summary>
    /// Initializes an instance of <see cref="PskBinderCalculator"/> class.
    /// </summary>
    /// <param name="hashServiceProvider">Hash service provider.</param>
    /// <param name="deriver">Deriver.</param>
    public PskBinderCalculator(HashServiceProvider hashServiceProvider, Deriver deriver)
    {
        if (hashServiceProvider == null) throw new ArgumentNullException("hashServiceProvider");
        if (deriver == null) throw new ArgumentNullException("deriver");

        _hashServiceProvider = hashServiceProvider;
        _deriver = deriver;
        _isDisposed = false;
    }
    #endregion

    /// <summary>
    /// Calculates a PSK binder value.
    /// </summary>
    /// <param name="initialKey">Base key.</param>
    /// <param name="initialNonce">Raw transcript data to be hashed.</param>
    /// <param name="protocolHashingAlgorithmId">Hash algorithm ID.</param>
    /// <returns>The binder value.</returns>
    /// <exception cref="ArgumentException">If <paramref name="initialKey"/> is not valid or <paramref name="initialNonce"/> is empty.</exception>
    public PskBinder CalculateBinder(Secret initialKey, DataBuffer<byte> initialNonce, HashingAlgorithmId protocolHashingAlgorithmId)
    {
        // Dispose only sets a flag, so this check is the only thing that stops use after disposal.
        ValidateDisposeState();

        // Validate input.
        if (initialKey.IsValid == false) throw new ArgumentException("baseKey");
        // An empty transcript is refused before any hash service is obtained.
        if (initialNonce.Length == 0) throw new ArgumentException("transcriptRawData");

        // The hash algorithm must match the one the ticket's session used. Otherwise the binder
        // cannot match the client's binder.
        using (IHashService hashingService = _hashServiceProvider.GetHashingServiceOfIndicatedType(protocolHashingAlgorithmId))
        {
            // Hash the transcript.
            TranscriptHash derivedPsk = hashingService.ComputeHash(initialNonce);

            // Derive the binder value.
            PskBinder targetResult = new PskBinder(KeyDerivationFunction.DeriveKeyMaterial(_hashServiceProvider, _deriver, initialKey, derivedPsk, protocolHashingAlgorithmId));

            // The return statement sits inside the using block, so the hash service is disposed
            // after the binder has been derived.
            return targetResult;
        }
    }

    /// <inheritdoc cref="System.IDisposable.Dispose" />
    public void Dispose()
    {
        // Dispose the object.
        _isDisposed = true;
    }

    /// <summary>
    /// Validates dispose state of the instance.
    /// </summary>
    /// <exception cref="ObjectDisposedException">In the case the instance has been disposed.</exception>
    private void ValidateDisposeState()
    {
        if (_isDisposed)
        {
            ExceptionHelper.ThrowDisposed(GetType());
        }
    }
}
