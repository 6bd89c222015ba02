/*
 * Holds the state shared by BCrypt transforms: a native algorithm handle with its chaining mode
 * already set, a symmetric key handle built from the raw key bytes during construction, the
 * current IV, and the encrypt or decrypt entry point chosen from ReadMode. Public ICryptoTransform
 * calls check disposal and argument ranges, then hand off to the abstract core methods. Dispose
 * releases the key handle and the algorithm handle, after which most members throw
 * ObjectDisposedException. A scratch array, grown on demand, stands in for output when input and
 * output share one array.
 */
using System;
using System.Security.Cryptography;

/// <summary> Provides the base class for the crypto transforms that make use of cryptography next generation (CNG). This class is abstract. 
/// </summary>
[System.Security.SecuritySafeCritical]
internal abstract class BCryptTransformBase : ICryptoTransform, IDisposable
{
	private readonly AlgorithmHandle algorithmHandle;
	/// <summary>
	/// Chosen once in the constructor and never changed afterwards.
	/// </summary>
	private readonly BCryptInterop.EncryptCallback cryptFunction;
	private readonly byte[] secretKey;
	/// <summary>
	/// The byte count of secretKey as given by the context. The BlockSize property returns it, and
	/// ImportKey passes it as the key length.
	/// </summary>
	private readonly int secretKeyLength;
	private readonly ReadMode direction;
	private bool disposed;
	private int inputBlockSize;
	private byte[] iv;
	private BCryptInterop.SafeKeyHandle keyHandle;
	private int outputBlockSize;
	/// <summary>
	/// Reused across calls and only ever grows, so it is not safe to share between concurrent
	/// transforms on the same instance.
	/// </summary>
	private byte[] scratchBuffer;

	protected BCryptTransformBase(CipherTransformContext context)
	{
		if (context == null) throw new ArgumentNullException("bCryptTransformParams");

		algorithmHandle = context.AlgorithmHandle;
		direction = context.TransformMode;
		// Any mode other than ReadAll selects decryption.
		cryptFunction = context.TransformMode == ReadMode.ReadAll
			? new BCryptInterop.EncryptCallback(BCryptInterop.BCryptEncryptPointer)
			: new BCryptInterop.EncryptCallback(BCryptInterop.BCryptDecryptPointer);
		disposed = false;
		secretKey = context.KeyData;
		secretKeyLength = context.KeySize;
		iv = context.IvData;
		// Both calls read algorithmHandle through AlgorithmHandle, which calls ThrowIfDisposed, so
		// the handle and the disposed flag must be set before them.
		InitializeBlockSize(context.ModeParameter);
		ImportKey();
	}

	public BCryptInterop.EncryptCallback AlgorithmId
	{
		get
		{
			ThrowIfDisposed();
			return cryptFunction;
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

	public byte[] SecretKey
	{
		get
		{
			ThrowIfDisposed();
			return secretKey;
		}
	}

	/// <summary>
	/// Returns the key byte count from the context, not the cipher block length; InputBlockSize and
	/// OutputBlockSize hold the block length.
	/// </summary>
	public int BlockSize
	{
		get
		{
			ThrowIfDisposed();
			return secretKeyLength;
		}
	}

	public byte[] Iv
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

	public BCryptInterop.SafeKeyHandle KeyHandle
	{
		get
		{
			ThrowIfDisposed();
			return keyHandle;
		}
	}

	public ReadMode Direction
	{
		get
		{
			ThrowIfDisposed();
			return direction;
		}
	}

	#region Implementation of ICryptoTransform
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
		ArgumentValidator.ValidateBuffer(inputBuffer, "inputBuffer", inputOffset, "inputOffset", inputCount, "inputCount");
		// Output is checked only from outputOffset to the end of the buffer. The number of bytes
		// the core will write is not compared with that space.
		ArgumentValidator.ValidateRange(outputBuffer, outputOffset, outputBuffer.Length - outputOffset);
		return TransformBlockCore(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
	}

	protected abstract int TransformBlockCore(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset);

	public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
	{
		ThrowIfDisposed();
		ArgumentValidator.ValidateBuffer(inputBuffer, "inputBuffer", inputOffset, "inputOffset", inputCount, "inputCount");
		return TransformFinalBlockCore(inputBuffer, inputOffset, inputCount);
	}

	protected abstract byte[] TransformFinalBlockCore(byte[] inputBuffer, int inputOffset, int inputCount);
	#endregion

	#region Implementation of IDisposable
	public void Dispose()
	{
		// A second call does nothing. The flag is set only after Dispose(true) returns.
		if (disposed) return;
		Dispose(true);
		disposed = true;
	}
	#endregion

	public bool IsEncryptor()
	{
		ThrowIfDisposed();
		return Direction == ReadMode.ReadAll;
	}

	public bool IsDecryptor()
	{
		ThrowIfDisposed();
		return Direction == ReadMode.ReadPartial;
	}

	protected virtual void Dispose(bool disposing)
	{
		// Only the disposing path releases the two handles.
		if (!disposing) return;
		if (keyHandle != null)
		{
			keyHandle.Dispose();
		}

		if (algorithmHandle != null) algorithmHandle.Dispose();
	}

	protected void ThrowIfDisposed()
	{
		if (disposed) throw new ObjectDisposedException(GetType().FullName);
	}

	protected DataBuffer<byte> GetOutputBuffer(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset)
	{
		// With separate arrays, the result is written straight into output at outputOffset.
		if (input != output) return ArrayExtensions2.FromOffset(output, outputOffset);

		// With the same array, CryptoNativeHelpers decides from the offsets and count whether to
		// route the result through scratch. When it does, writing starts at index 0 of the scratch
		// array.
		bool useScratch = CryptoNativeHelpers.IsValidKeySize(inputOffset, inputCount, outputOffset);
		var buffer = useScratch ? GetScratchBuffer(inputCount) : output;
		int offset = useScratch ? 0 : outputOffset;

		return ArrayExtensions2.FromOffset(buffer, offset);
	}

	#region Private impls
	private void InitializeBlockSize(int? modeParameter)
	{
		// The context's mode parameter takes precedence; otherwise the block length is read from
		// the algorithm handle. Input and output block sizes always get the same value.
		int size = modeParameter ?? CryptoNativeHelpers.GetIntProperty("BlockLength", (BCryptInterop.SafeAlgorithmHandle)AlgorithmHandle);
		InputBlockSize = OutputBlockSize = size;
	}

	private void ImportKey()
	{
		// When no key object is returned, an empty buffer and a length of 0 are passed in its
		// place.
		var keyObject = CryptoNativeHelpers.AllocateProperty(AlgorithmHandle);
		try
		{
			BCryptInterop.ThrowOnNtStatusError(BCryptInterop.BCryptGenerateSymmetricKey(
				(BCryptInterop.SafeAlgorithmHandle)AlgorithmHandle,
				out keyHandle,
				keyObject == null ? CryptoNativeHelpers.ZeroBuffer : keyObject.Item1,
				keyObject == null ? 0 : keyObject.Item2,
				SecretKey,
				BlockSize,
				0));
			if (keyObject != null) keyHandle.SetKeyObject(keyObject.Item1);
		}
		finally
		{
			// The key-object buffer is released in finally even when key generation throws.
			if (keyObject != null) keyObject.Item1.Dispose();
		}
	}

	private byte[] GetScratchBuffer(int size)
	{
		// For example, a request for 32 bytes with a 16-byte scratch array allocates a new 32-byte
		// array, and a later request for 8 bytes reuses that 32-byte array.
		if (scratchBuffer == null || scratchBuffer.Length < size)
			scratchBuffer = new byte[size];
		return scratchBuffer;
	}
	#endregion
}
