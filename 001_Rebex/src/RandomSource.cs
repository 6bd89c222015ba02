/*
 * Supplies random bytes and unsigned integers from ConfigWarnings.GetRandomBytes. Once disposed,
 * GetBytes throws, and so do both NextUInt32 overloads, which call it.
 */
using System;

internal class RandomSource : RandomBytesGenerator, IDisposable {
    private bool disposed;

    public Segment<byte> GetBytes(int numberOfBytes) {
        ThrowIfDisposed();
        // Zero or negative counts throw instead of returning an empty segment.
        if (numberOfBytes <= 0) throw new ArgumentOutOfRangeException(nameof(numberOfBytes));
        return (Segment<byte>) ConfigWarnings.GetRandomBytes(numberOfBytes);
    }

    /// <summary>
    /// BitConverter reads the four bytes in the platform's byte order.
    /// </summary>
    public uint NextUInt32() => BitConverter.ToUInt32(GetBytes(4).ToArray(), 0);

    /// <summary>
    /// The result lies in 0 to maxValue minus 1. For example, 4294967295 % 10 gives 5. A maxValue
    /// of 0 throws DivideByZeroException.
    /// </summary>
    public uint NextUInt32(uint maxValue) => NextUInt32() % maxValue;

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
