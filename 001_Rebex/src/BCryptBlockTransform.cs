/*
 * Runs BCrypt encryption or decryption for a transform whose key handle, IV and direction come
 * from the base class. Both the streaming and the final path go through Transform, which picks a
 * direct or temporary output array, pins both sides as native buffers and calls the chosen native
 * delegate. The final path first asks the same delegate how many bytes it would produce and
 * allocates an array of exactly that length.
 */
using System;
using System.Security;

/// <summary>
/// Block transform performed by BCrypt encrypt/decrypt calls.
/// </summary>
[SecuritySafeCritical]
internal class BCryptBlockTransform : BCryptTransformBase
{
    public BCryptBlockTransform(CipherContext context) : base(context)
    {
    }

    protected override int TransformBlockCore(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        => Transform(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);

    protected override byte[] TransformFinalBlockCore(byte[] inputBuffer, int inputOffset, int inputCount)
    {
        // The array is sized by a separate native query, so its length is what the transform
        // reports it will write rather than inputCount.
        byte[] output = new byte[GetOutputLength(inputBuffer, inputOffset, inputCount)];
        Transform(inputBuffer, inputOffset, inputCount, output, 0);
        return output;
    }

    private int GetOutputLength(byte[] inputBuffer, int inputOffset, int inputCount)
    {
        NativeBuffer input = new NativeBuffer(inputBuffer, inputOffset, inputCount);
        try
        {
            int result;
            // A null output pointer with zero length follows the BCrypt convention of asking only
            // for the required output size, which arrives in result.
            BCryptNative.CheckStatus(TransformDelegate(KeyHandle, input.GetPointer(), input.Length, new BCryptNative.BCryptNativeHandle(IntPtr.Zero), IV, GetIVLength(), IntPtr.Zero, 0, out result, 0u));
            return result;
        }
        finally
        {
            input.Release();
        }
    }

    private int Transform(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
    {
        if (TransformBufferChecks.NothingToTransform(inputBuffer, outputBuffer))
            return 0;

        // When input and output share one array and partly overlap, the segment points at a
        // reusable temporary buffer starting at offset 0 instead of outputBuffer.
        Segment<byte> segment = GetOutputSegment(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
        byte[] outputArray = segment.Array;
        int outputArrayOffset = segment.Offset;
        NativeBuffer input = new NativeBuffer(inputBuffer, inputOffset, inputCount);
        NativeBuffer output = new NativeBuffer(outputArray, outputArrayOffset);

        try
        {
            int written;
            BCryptNative.CheckStatus(TransformDelegate(KeyHandle, input.GetPointer(), input.Length, new BCryptNative.BCryptNativeHandle(IntPtr.Zero), IV, GetIVLength(), output.GetPointer(), output.Length, out written, 0u));
            // Output that went to the temporary buffer is copied back to the caller's offset, only
            // the written byte count.
            if (outputArray != outputBuffer)
                Array.Copy(outputArray, outputArrayOffset, outputBuffer, outputOffset, written);
            return written;
        }
        finally
        {
            // Both native buffers are released even when CheckStatus throws on a failed status.
            input.Release();
            output.Release();
        }
    }

    private int GetIVLength()
    {
        // A null IV is passed to the native call with length zero.
        if (IV != null)
            return IV.Length;

        return 0;
    }
}
