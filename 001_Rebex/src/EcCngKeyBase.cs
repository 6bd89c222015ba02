using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

#pragma warning disable 1591

/// <summary>
/// Encapsulates ECC signature operations.
/// </summary>
internal abstract class EcCngKeyBase : AlgorithmKeyWrapper
{
	private readonly string curveName;

	/// <summary>
	/// Returns the EC parameters of the key.
	/// </summary>
	public abstract ECParameters GetEcParameters(bool usePrivate);

	protected string CurveName
	{
		get { return curveName; }
	}

	protected EcCngKeyBase(AsymmetricAlgorithm keyPair, bool useSignatureKey)
		: base(keyPair, useSignatureKey)
	{
		KeyMaterial keyBlob = EcCurveHelper.GetPublicKeyBlob(GetEcParameters(false));
		this.curveName = keyBlob.AlgorithmName;
	}

	/// <summary>
	/// Exports the public key information.
	/// </summary>
	public override PublicKeyInfo ExportPublicKey()
	{
		return new PublicKeyInfo(EcCurveHelper.GetPublicKeyBlob(GetEcParameters(false)));
	}

	/// <summary>
	/// Exports asymmetric private key information as a <see cref="PrivateKeyInfo"/>.
	/// </summary>
	/// <param name="exportParameters">Whether to export also the original algorithm parameters (CspParameters or hash algorithm parameters).</param>
	public override PrivateKeyInfo ExportPrivateKey(bool exportParameters)
	{
		var eccParameters = GetEcParameters(true);
		// The private export is built from the same key blob helper as the public export and is
		// tagged with this key's algorithm id.
		return new PrivateKeyInfo(EcCurveHelper.GetPublicKeyBlob(eccParameters), new AsymmetricKeyAlgorithmId?(this.AlgorithmId));
	}
}
