using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// A key held by a platform asymmetric algorithm (ECDsa, ECDiffieHellman). Disposing the wrapper
/// disposes the algorithm when the wrapper owns it.
/// </summary>
internal abstract class AlgorithmKeyWrapper : IPkcsKeyResult, IDisposable
{
	private readonly AsymmetricAlgorithm algorithm;
	private readonly bool ownsAlgorithm;

	protected AlgorithmKeyWrapper(AsymmetricAlgorithm algorithm, bool ownsAlgorithm)
	{
		if (algorithm == null)
			throw new ArgumentNullException("algorithm");

		this.algorithm = algorithm;
		this.ownsAlgorithm = ownsAlgorithm;
	}

	public AsymmetricAlgorithm Algorithm
	{
		get { return algorithm; }
	}

	public abstract AsymmetricKeyAlgorithmId AlgorithmId { get; }

	/// <summary>
	/// The key's algorithm name in SSH (e.g. "ecdsa-sha2-nistp256").
	/// </summary>
	public abstract string SshName { get; }

	public abstract PublicKeyInfo ExportPublicKey();

	public abstract PrivateKeyInfo ExportPrivateKey(bool exportParameters);

	public virtual bool SupportsPadding(SignaturePadding padding)
	{
		return false;
	}

	public virtual byte[] SignHash2(byte[] hash, SignaturePadding padding)
	{
		throw new CryptographicException("Signing is not supported by this algorithm.");
	}

	public virtual bool VerifyHash2(byte[] hash, byte[] signature, SignaturePadding padding)
	{
		throw new CryptographicException("Signature verification is not supported by this algorithm.");
	}

	public void Dispose()
	{
		if (ownsAlgorithm)
			algorithm.Dispose();
	}
}
