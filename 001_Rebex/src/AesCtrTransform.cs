/*
 * Produces an AES counter-mode keystream and XORs it into the data one byte at a time, so the same
 * call both encrypts and decrypts. The constructor builds a single-block ECB encryptor with no
 * padding from the key. TransformBlock encrypts successive counter values into _encryptedCounter
 * and uses that keystream across calls, carrying any unused bytes over to the next call.
 * TransformFinalBlock processes the last data and then resets the counter and keystream position,
 * so the same transform can start again.
 */
using System;
using System.Security.Cryptography;

internal class AesCtrTransform : ICryptoTransform, IDisposable
{
	private readonly int _blockSize;

	private ICryptoTransform _encryptor;

	private byte[] _counter;

	private byte[] _encryptedCounter;

	/// <summary>
	/// Count of bytes of _encryptedCounter already used; when it equals _blockSize, a new keystream
	/// block must be made before the next byte.
	/// </summary>
	private int _encryptedCounterUsed;

	public AesCtrTransform(byte[] key, int blockSize)
	{
		// Starting as fully used makes the first byte step the counter and encrypt it.
		_encryptedCounterUsed = blockSize;
		_blockSize = blockSize;
		_encryptedCounter = new byte[blockSize];
		_counter = new byte[blockSize];
		SymmetricCipher val = new SymmetricCipher(Rebex.Security.Cryptography.SymmetricKeyAlgorithmId.AES);
		try
		{
			val.CryptMode = CipherMode.ECB;
			val.PaddingMode = PaddingMode.None;
			// The key size follows the key length, so a 16-byte key gives a 128-bit key.
			val.KeySizeInBits = key.Length * 8;
			val.SetKey(key);
			_encryptor = val.CreateEncryptor();
		}
		finally
		{
			if (val != null)
			{
				((IDisposable)val).Dispose();
			}
		}
	}

	public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
	{
		int remaining = inputCount;
		while (remaining > 0)
		{
			if (_encryptedCounterUsed == _blockSize)
			{
				_encryptedCounterUsed = 0;
				// Increments the counter with byte 0 as the least significant byte, carrying only
				// while a byte wraps to zero; e.g. FF 00 becomes 00 01. The step comes before
				// encryption, so the first keystream block is made from counter 1, not 0.
				for (int num = 0; num < _counter.Length; num++)
				{
					if (++_counter[num] != 0)
					{
						break;
					}
				}
				_encryptor.TransformBlock(_counter, 0, _counter.Length, _encryptedCounter, 0);
			}
			outputBuffer[outputOffset++] = (byte)(inputBuffer[inputOffset++] ^ _encryptedCounter[_encryptedCounterUsed++]);
			remaining--;
		}
		return inputCount;
	}

	public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
	{
		byte[] array = new byte[inputCount];
		TransformBlock(inputBuffer, inputOffset, inputCount, array, 0);
		// Zeroing the counter and marking the keystream as used make the next call start again
		// from counter 1.
		Array.Clear(_counter, 0, _counter.Length);
		_encryptedCounterUsed = _blockSize;
		return array;
	}

	public bool CanReuseTransform
	{
		get
		{
			return true;
		}
	}

	public bool CanTransformMultipleBlocks
	{
		get
		{
			return true;
		}
	}

	public int InputBlockSize
	{
		get
		{
			return 1;
		}
	}

	public int OutputBlockSize
	{
		get
		{
			return 1;
		}
	}

	protected virtual void Dispose(bool disposing)
	{
		if (disposing && _encryptor != null)
		{
			_encryptor.Dispose();
			_encryptor = null;
			_encryptedCounter = null;
			_counter = null;
		}
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
}
