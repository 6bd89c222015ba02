/*
 * Adapts a BCrypt symmetric key to ICryptoTransform. The constructor takes direction, key, IV and
 * algorithm handle from a CipherContext, chooses the native Encrypt or Decrypt function once, sets
 * equal input and output block sizes and imports the key bytes as a native key handle. The public
 * transform methods validate arguments and defer to abstract Core methods of derived classes,
 * which reach key, IV and delegate through the accessors here. The instance owns both native
 * handles and releases them on Dispose, after which the accessors throw ObjectDisposedException.
 */
using System;
using System.Security;
using System.Security.Cryptography;

/// <summary>
/// Base of BCrypt based crypto transforms.
/// </summary>
[SecuritySafeCritical]
internal abstract class BCryptTransformBase : ICryptoTransform, IDisposable
{
    private readonly AlgorithmHandle algorithmHandle;
    private readonly BCryptNative.BCryptTransformDelegate transformDelegate;
    private readonly byte[] keyBytes;
    private readonly int keySize;
    private readonly CipherDirection direction;
    private bool disposed;
    private int inputBlockSize;
    private byte[] iv;
    private BCryptNative.BCryptKeyHandle keyHandle;
    private int outputBlockSize;
    private byte[] tempBuffer;

    protected abstract int TransformBlockCore(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset);

    protected abstract byte[] TransformFinalBlockCore(byte[] inputBuffer, int inputOffset, int inputCount);

    protected BCryptTransformBase(CipherContext context)
    {
        if (context == null)
            throw new ArgumentNullException("bCryptTransformParams");

        // Fields are assigned before block size and key setup because those steps read them back
        // through accessors that check the disposed flag.
        direction = context.TransformMode;
        // Any direction other than Decrypt selects Encrypt.
        transformDelegate = context.TransformMode == CipherDirection.Decrypt
            ? new BCryptNative.BCryptTransformDelegate(BCryptNative.Decrypt)
            : new BCryptNative.BCryptTransformDelegate(BCryptNative.Encrypt);
        keyBytes = context.Key;
        keySize = context.KeySize;
        iv = context.InitialVector;
        disposed = false;
        algorithmHandle = context.Algorithm;
        InitializeBlockSizes(context.ExtraSize);
        CreateKeyHandle();
    }

    public BCryptNative.BCryptTransformDelegate TransformDelegate
    {
        get
        {
            ThrowIfDisposed();
            return transformDelegate;
        }
    }

    public AlgorithmHandle AlgorithmHandle
    {
        get
        {
            ThrowIfDisposed();
            return algorithmHandle;
        }
    }

    public byte[] KeyBytes
    {
        get
        {
            ThrowIfDisposed();
            return keyBytes;
        }
    }

    public int BlockSize
    {
        get
        {
            ThrowIfDisposed();
            // Returns the key size from the context, which CreateKeyHandle passes as the byte
            // count of KeyBytes.
            return keySize;
        }
    }

    public byte[] IV
    {
        get
        {
            ThrowIfDisposed();
            return iv;
        }
        set
        {
            ThrowIfDisposed();
            iv = value;
        }
    }

    public BCryptNative.BCryptKeyHandle KeyHandle
    {
        get
        {
            ThrowIfDisposed();
            return keyHandle;
        }
    }

    public CipherDirection CipherDirection
    {
        get
        {
            ThrowIfDisposed();
            return direction;
        }
    }

    public int InputBlockSize
    {
        get
        {
            ThrowIfDisposed();
            return inputBlockSize;
        }
        private set
        {
            ThrowIfDisposed();
            inputBlockSize = value;
        }
    }

    public int OutputBlockSize
    {
        get
        {
            ThrowIfDisposed();
            return outputBlockSize;
        }
        private set
        {
            ThrowIfDisposed();
            outputBlockSize = value;
        }
    }

    public bool CanTransformMultipleBlocks
    {
        get
        {
            ThrowIfDisposed();
            return true;
        }
    }

    public bool CanReuseTransform
    {
        get
        {
            ThrowIfDisposed();
            return true;
        }
    }

    public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
    {
        ThrowIfDisposed();
        ArgumentValidator.CheckBufferRange(inputBuffer, "inputBuffer", inputOffset, "inputOffset", inputCount, "inputCount");
        // Only the output offset is checked against the array; how much is written depends on the
        // derived transform.
        ArgumentValidator.CheckBuffer(outputBuffer, outputOffset, outputBuffer.Length - outputOffset);
        return TransformBlockCore(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
    }

    public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
    {
        ThrowIfDisposed();
        ArgumentValidator.CheckBufferRange(inputBuffer, "inputBuffer", inputOffset, "inputOffset", inputCount, "inputCount");
        return TransformFinalBlockCore(inputBuffer, inputOffset, inputCount);
    }

    /// <summary>
    /// Repeated calls do nothing; the flag is set only after the handles are released.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;

        Dispose(true);
        disposed = true;
    }

    public bool IsEncryptor()
    {
        ThrowIfDisposed();
        return CipherDirection == CipherDirection.Encrypt;
    }

    public bool IsDecryptor()
    {
        ThrowIfDisposed();
        return CipherDirection == CipherDirection.Decrypt;
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposing)
            return;

        // The key handle is released before the algorithm handle it was generated from.
        if (keyHandle != null)
            keyHandle.Dispose();

        if (algorithmHandle != null)
            algorithmHandle.Dispose();
    }

    protected void ThrowIfDisposed()
    {
        if (disposed)
            throw new ObjectDisposedException(GetType().FullName);
    }

    protected Segment<byte> GetOutputSegment(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
    {
        if (inputBuffer != outputBuffer)
            return ArrayExtensions2.AsSegment<byte>(outputBuffer, outputOffset);

        // Only partial overlap within the same array uses the temporary buffer from offset 0;
        // otherwise output goes straight into outputBuffer at outputOffset.
        bool useTempBuffer = NativeCryptoHelpers.OverlapsPartially(inputOffset, inputCount, outputOffset);
        byte[] array = useTempBuffer ? GetTempBuffer(inputCount) : outputBuffer;
        int offset = useTempBuffer ? 0 : outputOffset;
        return ArrayExtensions2.AsSegment<byte>(array, offset);
    }

    private void InitializeBlockSizes(int? blockSize)
    {
        // A size given by the context wins; otherwise the algorithm's BlockLength property is
        // queried.
        int size = blockSize.HasValue ? blockSize.GetValueOrDefault() : NativeCryptoHelpers.GetIntProperty("BlockLength", AlgorithmHandle);
        InputBlockSize = OutputBlockSize = size;
    }

    private void CreateKeyHandle()
    {
        // When no key object buffer is allocated, an empty handle and zero length are passed to
        // the native call instead.
        Tuple<BCryptNative.BCryptNativeHandle, int> keyObject = NativeCryptoHelpers.AllocateNativeBuffer(AlgorithmHandle);
        try
        {
            BCryptNative.CheckStatus(BCryptNative.GenerateSymmetricKey(
                AlgorithmHandle,
                out keyHandle,
                keyObject == null ? NativeCryptoHelpers.emptyHandle : keyObject.Item1,
                keyObject == null ? 0 : keyObject.Item2,
                KeyBytes,
                BlockSize,
                0u));

            // The key handle takes the key object buffer; the local handle is disposed on every
            // path, including a failed status.
            if (keyObject != null)
                keyHandle.SetKeyObject(keyObject.Item1);
        }
        finally
        {
            if (keyObject != null)
                keyObject.Item1.Dispose();
        }
    }

    private byte[] GetTempBuffer(int size)
    {
        // The buffer only grows: a 64-byte buffer serves a 32-byte request, while a 128-byte
        // request replaces it; being shared, its contents last only until the next transform on
        // this instance.
        if (tempBuffer == null || tempBuffer.Length < size)
            tempBuffer = new byte[size];

        return tempBuffer;
    }
}
