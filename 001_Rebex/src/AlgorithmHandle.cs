/*
 * Owns an open BCrypt algorithm provider handle for a CngAlgorithm. For algorithms that carry a
 * separate curve name, it sets that curve on the handle right after opening. The handle is exposed
 * through an implicit conversion and closed by Dispose, and the _disposed flag makes repeat calls
 * do nothing.
 */
using System;
using System.Text;

[System.Security.SecuritySafeCritical]
internal sealed class AlgorithmHandle : IDisposable
{
    private readonly BCryptNative.IBCryptHandle _handle;
    private readonly CngAlgorithm _algorithm;
    private bool _disposed;

    public AlgorithmHandle(CngAlgorithm algorithm)
        : this(algorithm, 0) { }

    public AlgorithmHandle(CngAlgorithm algorithm, uint flags)
    {
        _algorithm = algorithm;
        // CheckStatus throws if opening the provider fails, so SetCurveName never runs on an unopened
        // handle.
        BCryptNative.CheckStatus(
        BCryptNative.BCryptOpenAlgorithmProvider(out _handle, algorithm.AlgorithmName, null, flags));
        SetCurveName();
        _disposed = false;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        Dispose(disposing: true);
        _disposed = true;
    }

    public static implicit operator BCryptNative.IBCryptHandle(AlgorithmHandle algorithm) => algorithm._handle;

    /// <summary>
    /// HasProvider is false for plain names such as RSA, so only curve-qualified algorithms set
    /// ECCCurveName; the curve name is sent as UTF-16 bytes that include the trailing null
    /// character.
    /// </summary>
    private void SetCurveName()
    {
        if (_algorithm.HasProvider())
        {
            var curveNameBuffer = Encoding.Unicode.GetBytes(_algorithm.NullTerminatedProvider);
            BCryptNative.CheckStatus(
            BCryptNative.SetProperty(_handle, "ECCCurveName", curveNameBuffer, curveNameBuffer.Length, 0));
        }
    }

    private void Dispose(bool disposing)
    {
        if (disposing)
            _handle.Dispose();
    }
}
