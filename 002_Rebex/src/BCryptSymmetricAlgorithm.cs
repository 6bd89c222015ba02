/*
 * Wraps one BCryptAlgorithmDescriptor as an ISymmetricCipher that holds a key, an IV and a size
 * value in bits. Key and Iv are filled lazily with random bytes from the descriptor the first time
 * they are read. Each encryptor or decryptor gets a new native mode handle from the descriptor,
 * together with the key and IV data passed in, all wrapped in a BCryptCryptoTransform.
 */
using System;
using System.Security.Cryptography;

/// <summary> Provides the base class for the BCrypt symmetric/block cipher algorithm implementations. This class is abstract. </summary>
internal abstract class BCryptSymmetricAlgorithm : ISymmetricCipher
{
	private readonly BCryptAlgorithmDescriptor descriptor;
	private byte[] key;
	private byte[] iv;
	private int blockSizeBits;

	internal BCryptSymmetricAlgorithm(BCryptAlgorithmName algName, CipherMode mode)
	{
		if (algName == null) throw new ArgumentNullException("algName");
		// This lookup goes by CipherMode, so only the CBC and ECB entries can be found here. A
		// null result, including the unsupported case, ends in ArgumentException.
		descriptor = BCryptAlgorithmDescriptor.GetDescriptor(algName, mode);
		if (descriptor == null) throw new ArgumentException("algName");
		SetDefaultBlockSize();
	}

	internal BCryptSymmetricAlgorithm(BCryptAlgorithmDescriptor algorithmDescriptor)
	{
		if (algorithmDescriptor == null) throw new ArgumentNullException("bCryptSymmetricAlgorithmDescriptor");
		descriptor = algorithmDescriptor;
		SetDefaultBlockSize();
	}

	public virtual KeySizes[] LegalBlockSizes => descriptor.LegalBlockSizes;

	public virtual BCryptAlgorithmDescriptor Descriptor => descriptor;

	public virtual byte[] Iv
	{
		get
		{
			EnsureIv();
			return iv;
		}
		set
		{
			// A non-null IV also updates BlockSizeBits, which runs the descriptor's size
			// validation. Null clears the IV, so the next read generates a new one.
			if (value != null)
			{
				BlockSizeBits = CryptoNativeHelpers.BytesToBits(value.Length);
			}
			iv = value;
		}
	}

	public virtual int BlockSizeBits
	{
		get => blockSizeBits;
		set
		{
			// Throws CryptographicException from ValidateKeySize when the value is not in the
			// descriptor's sorted size list.
			descriptor.ValidateKeySize(value);
			blockSizeBits = value;
		}
	}

	public virtual byte[] Key
	{
		get
		{
			EnsureKey();
			return key;
		}
		set
		{
			// Null is accepted and causes regeneration on the next read. A non-null array must be
			// exactly descriptor.BlockLength bytes long.
			if (!IsValidIvSize(value)) throw new ArgumentOutOfRangeException("value");
			key = value;
		}
	}
	public virtual KeySizes[] LegalKeySizes => descriptor.LegalKeySizes;

	/// <summary>
	/// Reading the Iv and Key properties here first fills in any value that is still unset.
	/// </summary>
	public virtual ICryptoTransform CreateEncryptor() => CreateEncryptor(Iv, Key);

	/// <summary>
	/// ReadAll makes the transform base choose the BCrypt encrypt function, and ReadPartial (below)
	/// chooses decrypt.
	/// </summary>
	public virtual ICryptoTransform CreateEncryptor(byte[] keyData, byte[] ivData) => CreateTransform(ReadMode.ReadAll, keyData, ivData);

	public virtual ICryptoTransform CreateDecryptor() => CreateDecryptor(Iv, Key);

	public virtual ICryptoTransform CreateDecryptor(byte[] keyData, byte[] ivData) => CreateTransform(ReadMode.ReadPartial, keyData, ivData);

	public virtual void GenerateKey() => Key = descriptor.GenerateIV();

	/// <summary>
	/// The length is BlockSizeBits converted to bytes. GenerateKeyBytes throws if that comes to
	/// zero or less.
	/// </summary>
	public virtual void GenerateIv() => Iv = descriptor.GenerateKeyBytes(CryptoNativeHelpers.BitsToBytes(BlockSizeBits));

	protected virtual bool IsValidIvSize(byte[] value)
	{
		if (value != null)
		{
			return value.Length == descriptor.BlockLength;
		}
		return true;
	}

	/// <summary>
	/// The transform receives a freshly created mode handle and disposes it together with itself.
	/// keyData must be non-null because its Length is read here.
	/// </summary>
	internal virtual ICryptoTransform CreateTransform(ReadMode mode, byte[] keyData, byte[] ivData)
		=> new BCryptCryptoTransform(new CipherTransformContext(descriptor.CreateModeHandle(), mode, keyData, keyData.Length, ivData, descriptor.BlockLength));

	private void SetDefaultBlockSize()
	{
		// Starts from the descriptor's smallest legal key size.
		blockSizeBits = descriptor.GetDefaultKeySize();
	}

	private void EnsureIv()
	{
		if (iv == null) GenerateIv();
	}

	private void EnsureKey()
	{
		if (key == null) GenerateKey();
	}
}
