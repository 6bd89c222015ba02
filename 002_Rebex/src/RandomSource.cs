/*
 * Hands out random bytes from AlgorithmFeatures.NewBytes, builds 32-bit integers from them, and
 * refuses use after Dispose.
 */
using System;

internal class RandomSource
	: IRandomBytesGenerator, IDisposable
{
	private bool _disposed;

	public DataBuffer<byte> NextBytes(int numberOfBytes)
	{
		ThrowIfDisposed();

		if (0 >= numberOfBytes)
			throw new ArgumentOutOfRangeException("numberOfBytes");

		return (DataBuffer<byte>)AlgorithmFeatures.NewBytes(numberOfBytes);
	}

	public UInt32 NextUInt32()
	{
		// The four random bytes are read in the machine's byte order.
		return BitConverter.ToUInt32(NextBytes(4).ToArray(), 0);
	}

	public UInt32 NextUInt32(UInt32 upperBound)
	{
		// The result lies between 0 and upperBound minus 1, and an upperBound of 0 throws
		// DivideByZeroException.
		return NextUInt32() % upperBound;
	}

	public void Dispose()
	{
		if (_disposed)
			return;

		DisposeManaged(true);
		_disposed = true;
	}

	protected void DisposeManaged(bool disposing)
	{
	}

	protected virtual void ThrowIfDisposed()
	{
		if (!_disposed)
			return;

		ExceptionHelper.ThrowDisposed(GetType());
	}
}
