/*
 * Provides EC key support in two parts: a base class that caches a key's curve name from its
 * public parameters and exports public and private keys through EcKeyConverter, and a factory that
 * maps SSH algorithm names to EC key loaders. Parse returns a loader only when EC CNG is
 * supported, the runtime is not .NET Framework, the name starts with "ecdsa-sha2-" or
 * "ecdh-sha2-", and the matching algorithm supports the mapped curve. Each loader holds the mapped
 * curve name and two constructors: one builds a key from a curve and the other from ECParameters.
 */
using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

internal abstract class EcKeyBase : AlgorithmKeyBase2
{
	private readonly string curveName;

	public abstract ECParameters ExportEcParameters(bool includePrivateParameters);

	protected string CurveName => curveName;

	/// <summary>
	/// ExportEcParameters is abstract and is called here from the base constructor, so an override
	/// runs before the derived constructor body and must rely only on state set up by the base.
	/// </summary>
	protected EcKeyBase(AsymmetricAlgorithm importedKey, bool ephemeralKey) : base(importedKey, ephemeralKey)
	{
		KeyMaterial keyMaterial = EcKeyConverter.ToKeyMaterial(this.ExportEcParameters(false));
		curveName = keyMaterial.Algorithm;
	}

	public override PublicKeyInfo ExportPublicKey() => new PublicKeyInfo(EcKeyConverter.ToKeyMaterial(this.ExportEcParameters(false)));

	public override PrivateKeyInfo ExportPrivateKey(bool doInitialPublicCheck) => new PrivateKeyInfo(EcKeyConverter.ToKeyMaterial(this.ExportEcParameters(true)), this.AlgorithmId);
}

internal class SshEcKeyFactory : IKeyLoader
{
	private readonly string curveName;
	private readonly Func<ECCurve, IKeyAlgorithm> ecDsaSecurityKeyConstructor;
	private readonly Func<ECParameters, IKeyAlgorithm> ecDsaSecurityKeyConstructorPrivate;

	private const string EcText = "ecdsa-sha2-";
	private const string EcDhText = "ecdh-sha2-";

	private SshEcKeyFactory(string curveName, Func<ECCurve, IKeyAlgorithm> ecDsaSecurityKeyConstructor,
		Func<ECParameters, IKeyAlgorithm> ecDsaSecurityKeyConstructorPrivate)
	{
		this.curveName = curveName;
		this.ecDsaSecurityKeyConstructor = ecDsaSecurityKeyConstructor;
		this.ecDsaSecurityKeyConstructorPrivate = ecDsaSecurityKeyConstructorPrivate;
	}

	public static bool CanParse(string curveName) => Parse(curveName) != null;

	/// <summary>
	/// Returns null for a null name, on unsupported platforms, for names without either prefix, and
	/// for unsupported curves; CanParse is simply a non-null test on this result.
	/// </summary>
	public static IKeyLoader Parse(string curveName)
	{
		if (curveName is null)
			return null;

		if (!ArgumentValidator.SupportsEcCng || ArgumentValidator.IsNetFramework)
			return null;

		var mappedCurveName = AlgorithmIdentifiers.GetCurveName(curveName);
		if (curveName.StartsWith(EcText, StringComparison.Ordinal))
		{
			if (!EcdsaAlgorithm.IsCurveSupported(mappedCurveName))
				return null;
			return new SshEcKeyFactory(mappedCurveName, EcdsaAlgorithm.FromCurve, EcdsaAlgorithm.FromParameters);
		}
		else if (curveName.StartsWith(EcDhText, StringComparison.Ordinal))
		{
			if (!EcdhAlgorithm.IsCurveSupported(mappedCurveName))
				return null;
			// For ECDH, Empty2 creates a key through EcdhAlgorithm.GenerateKey; for ECDSA it uses
			// EcdsaAlgorithm.FromCurve.
			return new SshEcKeyFactory(mappedCurveName, EcdhAlgorithm.GenerateKey, EcdhAlgorithm.FromParameters);
		}
		return null;
	}

	IKeyAlgorithm IKeyLoader.Empty2()
	{
		ECCurve curve = EcKeyConverter.GetCurve(curveName);
		return ecDsaSecurityKeyConstructor(curve);
	}

	IKeyAlgorithm IKeyLoader.FromPrivateKey(PrivateKeyInfo rawEncodedPrivateKey)
	{
		var ecParameters = EcKeyConverter.ToEcParameters(rawEncodedPrivateKey.GetKeyMaterial());
		return ecDsaSecurityKeyConstructorPrivate(ecParameters);
	}

	/// <summary>
	/// Public and private keys both go through the ECParameters constructor; only the key material
	/// taken from each input differs.
	/// </summary>
	IKeyAlgorithm IKeyLoader.FromPublicKey(PublicKeyInfo publicKey)
	{
		var ecParameters = EcKeyConverter.ToEcParameters(publicKey.GetKeyMaterial());
		return ecDsaSecurityKeyConstructorPrivate(ecParameters);
	}
}
