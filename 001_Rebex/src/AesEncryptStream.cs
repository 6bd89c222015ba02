using System;
#if !NET35_CF && !NET35_CF_DESIGN && !NETCOREAPP1_0
using System.Security.Cryptography;
#endif
using System.IO;
using Rebex.IO.Compression;
using Rebex.Security.Cryptography;


#nullable disable

#region AesEncryptStream

/// <summary>
/// Handles encryption as per WinZip AESv2. Calculates and writes a verification code into the underlying stream
/// upon closing.
/// </summary>
internal class AesEncryptStream : EncryptedStreamBase
{
	#region Fields

	private readonly ICryptoTransform transform;
	private readonly IHashAlgorithm hash;
	private readonly byte[] header;

	#endregion

	#region Construction

	/// <summary>
	/// Initializes a new instance of the <see cref="AesEncryptStream"/> class.
	/// </summary>
	internal AesEncryptStream(Stream inner, ArchiveEncoding mode, EncryptionAlgorithm algorithm, byte[] key, bool leaveOpen)
		: base(inner, mode, leaveOpen)
	{
		int fieldLength;
		switch (algorithm)
		{
			case EncryptionAlgorithm.Aes128:
				fieldLength = 16;
				break;
			case EncryptionAlgorithm.Aes192:
				fieldLength = 24;
				break;
			case EncryptionAlgorithm.Aes256:
				fieldLength = 32;
				break;
			default:
				throw ArgumentChecks.CreateArgumentOutOfRangeException(nameof(algorithm), algorithm, "Invalid encryption algorithm.");
		}
		int saltLength = fieldLength / 2;

		byte[] salt = ConfigWarnings.GetRandomBytes(saltLength);
		Rfc2898DeriveBytes keyDerivation = new Rfc2898DeriveBytes(key, salt, 1000);
		byte[] AESkey = keyDerivation.GetBytes(fieldLength);
		byte[] MACkey = keyDerivation.GetBytes(fieldLength);
		byte[] pwVerification = keyDerivation.GetBytes(2);

		HashProvider mac = new HashProvider(HashingAlgorithmId.SHA1);
		mac.Encoding = SignatureEncoding.Asn1;
		mac.SetKey(MACkey);
		hash = mac.CreateHashAlgorithm();
		transform = new AesCtrTransform(AESkey, 16);

		header = new byte[saltLength + 2];
		Array.Copy(salt, 0, header, 0, saltLength);
		Array.Copy(pwVerification, 0, header, saltLength, 2);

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

		hash.Update(outputBytes, outputOffset, inputCount);
	}

	protected override byte[] GetHeader() => header;

	protected override byte[] GetAuthCode()
	{
		byte[] mac = hash.ComputeHash();
		if (mac.Length < 10)
			throw new CryptographicException("Cannot retrieve MAC.");
		byte[] macTruncated = new byte[10];
		Array.Copy(mac, 0, macTruncated, 0, 10);

		return macTruncated;
	}

	protected override void Dispose()
	{
		base.Dispose();

		if (transform == null)
			return;

		transform.Dispose();
		hash.Reset();
	}

	#endregion
}

#endregion
