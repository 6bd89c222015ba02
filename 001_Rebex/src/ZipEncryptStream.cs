using System.Security.Cryptography;
using System.IO;


#nullable disable

#region ZipEncryptStream

/// <summary>
/// Handles traditional zip encryption. Writes an encrypted 12-byte header with check bytes
/// before the data.
/// </summary>
internal class ZipEncryptStream : EncryptedStreamBase
{
	#region Fields

	private readonly ICryptoTransform transform;
	private readonly byte[] header;

	#endregion

	#region Construction

	/// <summary>
	/// Initializes a new instance of the <see cref="ZipEncryptStream"/> class.
	/// </summary>
	internal ZipEncryptStream(Stream inner, ArchiveEncoding mode, byte[] key, uint checkValue, bool leaveOpen)
		: base(inner, mode, leaveOpen)
	{
		// The header is 10 random bytes plus 2 check bytes, and all 12 pass through the same
		// transform as the data.
		byte[] random = ConfigWarnings.GetRandomBytes(10);

		transform = new ZipCryptoDecryptor(key);
		header = new byte[12];
		transform.TransformBlock(random, 0, 10, header, 0);
		// Only the top 16 bits of checkValue are used. For example, 0xAABBCCDD gives bytes 0xBB,
		// 0xAA.
		header[10] = (byte)(checkValue >> 16);
		header[11] = (byte)(checkValue >> 24);
		// Transforming the header advances the cipher state, so it must precede any data.
		transform.TransformBlock(header, 10, 2, header, 10);

		if (CanWrite)
			ProcessWrite(null, 0, 0);
	}

	#endregion

	#region Overrides

	/// <summary>
	/// Performs ciphertransform on buffered input data and writes the output to the output buffer.
	/// After this call, output buffer contains new output data.
	/// </summary>
	protected override void TransformBlock(byte[] inputBytes, int inputOffset, int inputCount, byte[] outputBytes, int outputOffset)
	{
		int outputByteCount = transform.TransformBlock(inputBytes, inputOffset, inputCount, outputBytes, outputOffset);
		if (outputByteCount != inputCount)
			throw new CryptographicException("Encryption failed.");
	}

	protected override byte[] GetHeader() => header;
	/// <summary>
	/// This scheme appends no trailing code.
	/// </summary>
	protected override byte[] GetAuthCode() => new byte[0];

	protected override void Dispose()
	{
		base.Dispose();

		if (transform != null)
			transform.Dispose();
	}

	#endregion
}

#endregion
