/*
 * Holds the three-key keystream state that the encryptor and decryptor share. The constructor
 * feeds the password bytes through UpdateKeys. After that, subclasses call GetKeyStreamByte and
 * then UpdateKeys once per byte. Construction fails in FIPS mode.
 */
using System;
using System.Security.Cryptography;

internal abstract class ZipCryptoTransform : ICryptoTransform, IDisposable
{
	private Crc32 crc0;

	private Crc32 crc2;

	private uint key0;

	private uint key1;

	private uint key2;

	public bool CanReuseTransform => true;

	public bool CanTransformMultipleBlocks => true;

	public int InputBlockSize => 1;

	public int OutputBlockSize => 1;

	public ZipCryptoTransform(byte[] password)
	{
		if (ConfigWarnings.FipsMode)
		{
			throw new CryptographicException("Traditional PKWARE encryption is not available in FIPS mode.");
		}
		InitKeys();
		crc0 = new Crc32();
		// crc0 and crc2 hold the complements of key0 and key2, so each UpdateByte advances those
		// keys by one CRC step.
		crc0.Checksum = ~key0;
		crc2 = new Crc32();
		crc2.Checksum = ~key2;
		for (int i = 0; i < password.Length; i++)
		{
			UpdateKeys(password[i]);
		}
	}

	private void InitKeys()
	{
		key0 = 305419896u;
		key1 = 591751049u;
		key2 = 878082192u;
	}

	protected void UpdateKeys(byte value)
	{
		crc0.UpdateByte(value);
		key0 = (uint)~crc0.Checksum;
		key1 = (key1 + (key0 & 0xFFu)) * 134775813u + 1u;
		crc2.UpdateByte((byte)(key1 >> 24));
		key2 = (uint)~crc2.Checksum;
	}

	protected byte GetKeyStreamByte()
	{
		ushort num = (ushort)(key2 | 2u);
		// The ushort operands are promoted to int. Example: key2 low bits 0 give num 2, product 6
		// and byte 0.
		return (byte)((uint)(num * (num ^ 1)) >> 8);
	}

	public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
	{
		byte[] outputBuffer = new byte[inputCount];
		TransformBlock(inputBuffer, inputOffset, inputCount, outputBuffer, 0);
		return outputBuffer;
	}

	public abstract int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset);

	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		{
			InitKeys();
			// Resets the keys; once the CRCs are nulled, any further UpdateKeys call fails.
			crc0 = (crc2 = null);
		}
	}

	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}
}
