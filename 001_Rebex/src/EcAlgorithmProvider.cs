/*
 * Maps an SSH-style algorithm name to a key factory for ECDSA or ECDH, and returns null when the
 * name, the curve or platform support does not allow it. The provider it returns keeps the curve
 * OID and two constructors from the matching algorithm class. CreateKey uses the first constructor
 * to generate a fresh key on that curve. The second constructor loads existing key material from a
 * private or public key info.
 */
using System;
using System.Security.Cryptography;

using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

internal class EcAlgorithmProvider : IKeyFactory
{
	private readonly string curveOid;
	private readonly Func<ECCurve, IPkcsKeyResult> curveFactory;
	private readonly Func<ECParameters, IPkcsKeyResult> parametersFactory;
	private const string EcdsaPrefix = "ecdsa-sha2-";
	private const string EcdhPrefix = "ecdh-sha2-";

	private EcAlgorithmProvider(string oid, Func<ECCurve, IPkcsKeyResult> fromCurve, Func<ECParameters, IPkcsKeyResult> fromParameters)
	{
		this.curveOid = oid;
		this.curveFactory = fromCurve;
		this.parametersFactory = fromParameters;
	}

	public static bool IsSupportedName(string name)
	{
		return FromAlgorithmName(name) != null;
	}

	/// <summary>
	/// Both ECDH and ECDSA support must be present, even for a single kind. The OID is resolved
	/// before the prefix is checked, so a name starting with ecdh-sha2- gives a provider only if
	/// EcdhAlgorithm also accepts that OID. Any other prefix gives null.
	/// </summary>
	public static IKeyFactory FromAlgorithmName(string name)
	{
		if (name == null)
		{
			return null;
		}
		if ((!ArgumentValidator.EcdhSupported || !ArgumentValidator.EcdsaSupported))
		{
			return null;
		}
		string oid = AlgorithmIdentifierFactory.GetCurveOid(name);
		if ((name.StartsWith(EcdsaPrefix, StringComparison.Ordinal)))
		{
			if ((!EcdsaAlgorithm.IsSupportedCurveOid(oid)))
			{
				return null;
			}
			return new EcAlgorithmProvider(oid, EcdsaAlgorithm.FromCurve, EcdsaAlgorithm.FromParameters);
		}
		if ((name.StartsWith(EcdhPrefix, StringComparison.Ordinal)))
		{
			if ((!EcdhAlgorithm.IsSupportedCurveOid(oid)))
			{
				return null;
			}
			return new EcAlgorithmProvider(oid, EcdhAlgorithm.GenerateFromCurve, EcdhAlgorithm.FromParameters);
		}
		return null;
	}

	IPkcsKeyResult IKeyFactory.CreateKey()
	{
		ECCurve curve = EcCurveHelper.GetCurve(this.curveOid);
		return this.curveFactory(curve);
	}

	IPkcsKeyResult IKeyFactory.CreateFromPrivateKey(PrivateKeyInfo privateKey)
	{
		ECParameters parameters = EcCurveHelper.ToParameters(privateKey.GetKeyMaterial());
		return this.parametersFactory(parameters);
	}

	IPkcsKeyResult IKeyFactory.CreateFromPublicKey(PublicKeyInfo publicKey)
	{
		ECParameters parameters = EcCurveHelper.ToParameters(publicKey.GetKeyMaterial());
		return this.parametersFactory(parameters);
	}
}
