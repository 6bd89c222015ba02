/*
 * Wraps the platform's ECDsa class as a signing key and creates instances through ECDsa.Create
 * overloads that the static constructor finds by reflection. Curve support is decided by OID, and
 * some curves are confirmed by a one-time probe. The factories build owned instances from a curve
 * or from parameters, and FromAlgorithm adopts an existing ECDsa. Signing and verification accept
 * only the no-padding mode.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;

using Rebex.Security.Cryptography;

internal class EcdsaAlgorithm : EcCngKeyBase
{
	private static readonly MethodInfo createFromCurveMethod;
	private static readonly MethodInfo createFromParametersMethod;
	private static bool testDone;
	private static bool testResult;

	/// <summary>
	/// If an overload is missing or returns another type, the constructor stops early and a field
	/// may stay null. Exceptions are swallowed.
	/// </summary>
	static EcdsaAlgorithm()
	{
		try
		{
			Type type = typeof(ECDsa);
			createFromCurveMethod = type.GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof (ECCurve) }, null);
			if ((createFromCurveMethod == null || (createFromCurveMethod.ReturnType != type)))
			{
				return;
			}
			createFromParametersMethod = type.GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof (ECParameters) }, null);
			if ((createFromParametersMethod == null || (createFromParametersMethod.ReturnType != type)))
			{
				return;
			}
		}
		catch
		{
		}
	}

	public static bool IsSupportedCurveOid(string oid)
	{
		bool result;
		// Follows the same policy as the ECDH check: three OIDs pass at once, three others depend
		// on one cached probe with test parameters, and every other OID fails.
		if ((oid == "1.2.840.10045.3.1.7" || oid == "1.3.132.0.34" || oid == "1.3.132.0.35"))
		{
			return true;
		}
		if ((oid != "1.3.36.3.3.2.8.1.1.7" && oid != "1.3.36.3.3.2.8.1.1.11" && oid != "1.3.36.3.3.2.8.1.1.13"))
		{
			return false;
		}
		if ((testDone))
		{
			return testResult;
		}
		ECParameters parameters = EcCurveHelper.GetTestParameters();
		try
		{
			((AsymmetricAlgorithm)createFromParametersMethod.Invoke(null, new object[] { parameters })).Dispose();
			result = true;
			testResult = true;
		}
		catch
		{
			result = false;
		}
		finally
		{
			testDone = true;
		}
		return result;
	}

	/// <summary>
	/// The wrapper owns the created ECDsa. An error thrown by Create reaches the caller wrapped in
	/// TargetInvocationException by reflection.
	/// </summary>
	public static EcdsaAlgorithm FromCurve(ECCurve curve)
	{
		ECDsa ecdsa = (ECDsa)createFromCurveMethod.Invoke(null, new object[] { curve });
		return new EcdsaAlgorithm(ecdsa, true);
	}

	public static EcdsaAlgorithm FromParameters(ECParameters parameters)
	{
		ECDsa ecdsa = (ECDsa)createFromParametersMethod.Invoke(null, new object[] { parameters });
		return new EcdsaAlgorithm(ecdsa, true);
	}

	public static EcdsaAlgorithm FromAlgorithm(AsymmetricAlgorithm algorithm, bool ownsAlgorithm)
	{
		ECDsa ecdsa = algorithm as ECDsa;
		if ((ecdsa == null))
		{
			return null;
		}
		return new EcdsaAlgorithm(ecdsa, ownsAlgorithm);
	}

	private EcdsaAlgorithm(ECDsa ecdsa, bool ownsAlgorithm) : base(ecdsa, ownsAlgorithm)
	{
	}

	public override AsymmetricKeyAlgorithmId AlgorithmId
	{
		get
		{
			return AsymmetricKeyAlgorithmId.ECDsa;
		}
	}

	public override string SshName
	{
		get
		{
			return "ecdsa-sha2-" + this.CurveName;
		}
	}

	public override bool SupportsPadding(SignaturePadding padding)
	{
		return padding.Padding == PaddingMode2.None;
	}

	/// <summary>
	/// Any padding other than None is rejected before signing, in line with SupportsPadding, and
	/// the hash is signed as given.
	/// </summary>
	public override byte[] SignHash2(byte[] hash, SignaturePadding padding)
	{
		if (padding.Padding != PaddingMode2.None)
		{
			throw new CryptographicException("Padding scheme is not supported for this algorithm.");
		}
		return ((ECDsa)this.Algorithm).SignHash(hash);
	}

	public override bool VerifyHash2(byte[] hash, byte[] signature, SignaturePadding padding)
	{
		if (padding.Padding != PaddingMode2.None)
		{
			throw new CryptographicException("Padding scheme is not supported for this algorithm.");
		}
		return ((ECDsa)this.Algorithm).VerifyHash(hash, signature);
	}

	/// <summary>
	/// Passing true for includePrivate also exports the private scalar D.
	/// </summary>
	public override ECParameters GetEcParameters(bool includePrivate)
	{
		return ((ECDsa)this.Algorithm).ExportParameters(includePrivate);
	}
}
