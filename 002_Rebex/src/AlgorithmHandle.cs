/*
 * Opens a BCrypt algorithm provider for a given algorithm name and owns the resulting handle until
 * disposed. For algorithm names that carry a distinct curve, the constructor also sets the
 * provider's ECCCurveName property right after opening it. Callers pass the object wherever a
 * SafeAlgorithmHandle is expected through the implicit conversion.
 */
using System;
using System.Security;
using System.Text;
using static System.Text.Encoding;

[SecuritySafeCritical]
internal sealed class AlgorithmHandle : IDisposable {
    private readonly BCryptInterop.SafeAlgorithmHandle handle;
    private readonly BCryptAlgorithmName algorithmName;
    private bool disposed;

    public AlgorithmHandle(BCryptAlgorithmName name) : this(name, 0) { }

    public AlgorithmHandle(BCryptAlgorithmName name, uint flags) {
        algorithmName = name;
        // A failing NTSTATUS becomes an exception here, so a constructed object always holds an
        // opened provider handle.
        BCryptInterop.ThrowOnNtStatusError(BCryptInterop.BCryptOpenAlgorithmProvider(out handle, name.AlgorithmName, null, flags));
        SetCurveName();
        disposed = false;
    }

    public void Dispose() {
        if (disposed) return;
        DisposeCore(disposing: true);
        disposed = true;
    }

    public static implicit operator BCryptInterop.SafeAlgorithmHandle(AlgorithmHandle algorithm) => algorithm.handle;

    private void SetCurveName() {
        if (!algorithmName.HasDistinctCurve()) {
            return;
        }

        // The property value is the UTF-16 bytes of NullTerminatedCurveName, and its byte count
        // includes whatever terminator that string carries.
        byte[] bytes = Unicode.GetBytes(algorithmName.NullTerminatedCurveName);
        BCryptInterop.ThrowOnNtStatusError(BCryptInterop.BCryptSetProperty(handle, "ECCCurveName", bytes, bytes.Length, 0u));
    }

    private void DisposeCore(bool disposing) {
        if (disposing) {
            handle.Dispose();
        }
    }
}
