using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;

/// <summary>
/// A symmetric block cipher with its mode, padding and key; the platform's implementation does the
/// work.
/// </summary>
internal class SymmetricCipher : IDisposable
{
	private readonly SymmetricAlgorithm _algorithm;

	public SymmetricCipher(SymmetricKeyAlgorithmId algorithm)
	{
		// Only AES and TripleDES are mapped. Any other identifier throws while the object is being
		// built.
		switch (algorithm)
		{
			case SymmetricKeyAlgorithmId.AES:
				_algorithm = Aes.Create();
				break;
			case SymmetricKeyAlgorithmId.TripleDES:
				_algorithm = TripleDES.Create();
				break;
			default:
				throw new NotSupportedException("Symmetric algorithm " + algorithm + " is not supported.");
		}
	}

	public CipherMode CryptMode
	{
		// Settings are read when a transform is created, so change them before CreateEncryptor or
		// CreateDecryptor.
		get => _algorithm.Mode;
		set => _algorithm.Mode = value;
	}

	public PaddingMode PaddingMode
	{
		get => _algorithm.Padding;
		set => _algorithm.Padding = value;
	}

	public int KeySizeInBits
	{
		get => _algorithm.KeySize;
		set => _algorithm.KeySize = value;
	}

	public void SetKey(byte[] key) => _algorithm.Key = key;

	public void SetIV(byte[] iv) => _algorithm.IV = iv;

	public ICryptoTransform CreateEncryptor() => _algorithm.CreateEncryptor();

	public ICryptoTransform CreateDecryptor() => _algorithm.CreateDecryptor();

	/// <summary>
	/// Releases the platform algorithm. Transforms created earlier are separate objects.
	/// </summary>
	public void Dispose() => _algorithm.Dispose();
}
