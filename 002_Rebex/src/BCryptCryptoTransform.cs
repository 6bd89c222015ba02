/*
 * Runs BCrypt encryption or decryption over caller buffers, using whichever native function the
 * base picked as AlgorithmId. TransformBlock writes into the caller's output. TransformFinalBlock
 * works in two steps: it first calls the same native function with no output buffer to learn the
 * result size, then allocates an array of exactly that size and calls again to fill it. Both calls
 * pass the base's current Iv.
 */
using System;

/// <summary> BCrypt 加解密程序 </summary>
[System.Security.SecuritySafeCritical]
internal class BCryptCryptoTransform : BCryptTransformBase
{
	public BCryptCryptoTransform(CipherTransformContext context) : base(context)
	{
	}

	protected override int TransformBlockCore(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) => TransformCore(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);

	protected override byte[] TransformFinalBlockCore(byte[] inputBuffer, int inputOffset, int inputCount)
	{
		// The size comes from a native size query, so a final block that gains padding gets an
		// array large enough for it.
		byte[] result = new byte[GetOutputLength(inputBuffer, inputOffset, inputCount)];
		TransformCore(inputBuffer, inputOffset, inputCount, result, 0);

		return result;
	}

	private int GetOutputLength(byte[] input, int inputOffset, int inputCount)
	{
		var inputDesc = new BCryptBufferDesc(input, inputOffset, inputCount);
		try
		{
			int length;
			// A zero output pointer with length 0 makes the native call report the required byte
			// count in length without writing any data.
			BCryptInterop.ThrowOnNtStatusError(
				AlgorithmId(KeyHandle, inputDesc.GetPointer(), inputDesc.Length, new BCryptInterop.SafeBufferHandle(IntPtr.Zero), Iv, IvLength(), IntPtr.Zero, 0, out length, 0)
			);
			return length;
		}
		finally
		{
			// Freeing in finally releases the input descriptor even when ThrowOnNtStatusError
			// throws.
			inputDesc.Free();
		}
	}

	private int TransformCore(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset)
	{
		// When CngFeatureProbe rejects the pair, nothing is transformed and 0 is returned.
		if (!CngFeatureProbe.IsValidInputPair(input, output)) return 0;

		// When input and output are the same array, the target may be the base's scratch array,
		// starting at index 0.
		var target = GetOutputBuffer(input, inputOffset, inputCount, output, outputOffset);

		byte[] targetArray = target.Array;
		int targetOffset = target.Offset;
		var inputDesc = new BCryptBufferDesc(input, inputOffset, inputCount);
		var outputDesc = new BCryptBufferDesc(targetArray, targetOffset);

		try
		{
			BCryptInterop.ThrowOnNtStatusError(
				AlgorithmId(KeyHandle, inputDesc.GetPointer(), inputDesc.Length, new BCryptInterop.SafeBufferHandle(IntPtr.Zero), Iv, IvLength(), outputDesc.GetPointer(), outputDesc.Length, out int num, 0)
			);
			// When the result went to a scratch array, that whole array is copied into output
			// starting at outputOffset.
			if (targetArray != output) targetArray.CopyTo(output, outputOffset);

			// The count of bytes the native call reported as written.
			return num;
		}
		finally
		{
			inputDesc.Free();
			outputDesc.Free();
		}
	}

	/// <summary>
	/// A null IV is sent with length 0.
	/// </summary>
	private int IvLength() => Iv == null ? 0 : Iv.Length;
}
