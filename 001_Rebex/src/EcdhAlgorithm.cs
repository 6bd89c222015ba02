/*
 * Wraps the platform's ECDiffieHellman class for key agreement and reaches it only through
 * reflection. The static constructor resolves the type, its two Create overloads, ExportParameters
 * and the PublicKey property once. It sets ecdhType, which IsAvailable tests, only when all of
 * these are found. The factory methods create an instance and pass it to Wrap, which also binds
 * the non-public secret-derivation method of the instance's runtime type. DeriveSecret builds a
 * temporary peer instance from the peer's encoded public key and feeds that instance's PublicKey
 * to the bound method.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;

using Rebex.Security.Cryptography;

internal class EcdhAlgorithm : EcCngKeyBase, IKeyAgreement
{
	private static readonly Type ecdhType;
	private static readonly Type ecdhPublicKeyType;
	private static readonly MethodInfo createFromCurveMethod;
	private static readonly MethodInfo createFromParametersMethod;
	private static readonly MethodInfo exportParametersMethod;
	private static readonly PropertyInfo publicKeyProperty;
	/// <summary>
	/// Caches the outcome of the one-time probe in IsSupportedCurveOid. testResult stays false
	/// unless the probe succeeds.
	/// </summary>
	private static bool testDone;
	private static bool testResult;
	private readonly MethodInfo deriveSecretMethod;

	private static bool IsAvailable
	{
		get
		{
			return ecdhType != null;
		}
	}
	/// <summary>
	/// Any failed check or exception returns early and leaves ecdhType null and IsAvailable false,
	/// even if some of the method fields were already set.
	/// </summary>
	static EcdhAlgorithm()
	{
		try
		{
			if ((!ArgumentValidator.EcdhSupported))
			{
				return;
			}
			Type type = typeof(ECDsa).Assembly.GetType("System.Security.Cryptography.ECDiffieHellman", false);
			if ((type == null))
			{
				return;
			}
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
			exportParametersMethod = type.GetMethod("ExportParameters", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof (bool) }, null);
			if ((exportParametersMethod == null || (exportParametersMethod.ReturnType != typeof (ECParameters))))
			{
				return;
			}
			ecdhPublicKeyType = typeof(ECDsa).Assembly.GetType("System.Security.Cryptography.ECDiffieHellmanPublicKey", false);
			if ((ecdhPublicKeyType == null))
			{
				return;
			}
			publicKeyProperty = type.GetProperty("PublicKey", BindingFlags.GetProperty | BindingFlags.Public | BindingFlags.Instance, null, ecdhPublicKeyType, new Type[0], null);
			if ((publicKeyProperty == null))
			{
				return;
			}
			ecdhType = type;
		}
		catch
		{
		}
	}

	public static bool IsSupportedCurveOid(string oid)
	{
		bool result;
		if ((!IsAvailable))
		{
			return false;
		}
		// These three OIDs are accepted as soon as the type is available. Three others need one
		// probe that builds an instance from test parameters. An exception in that probe marks all
		// three unsupported for the rest of the process.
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

	public static EcdhAlgorithm FromAlgorithm(AsymmetricAlgorithm algorithm, bool ownsAlgorithm)
	{
		return Wrap(algorithm, false, false);
	}

	/// <summary>
	/// Binds DeriveSecretAgreement(ECDiffieHellmanPublicKey, IncrementalHash) on the instance's
	/// concrete type, because that method is non-public. With throwOnError false, a wrong type or a
	/// missing method gives null instead of an exception.
	/// </summary>
	private static EcdhAlgorithm Wrap(object instance, bool throwOnError, bool ownsAlgorithm)
	{
		AsymmetricAlgorithm algorithm = instance as AsymmetricAlgorithm;
		if ((algorithm != null && ecdhType.IsInstanceOfType(algorithm)))
		{
			MethodInfo method = algorithm.GetType().GetMethod("DeriveSecretAgreement", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { ecdhPublicKeyType, typeof (IncrementalHash) }, null);
			if ((method == null || (method.ReturnType != typeof (byte[]))))
			{
				if ((throwOnError))
				{
					throw new CryptographicException("Unsupported instance of ECDiffieHellman algorithm.");
				}
				return null;
			}
			return new EcdhAlgorithm(algorithm, method, ownsAlgorithm);
		}
		if ((throwOnError))
		{
			throw new CryptographicException("ECDiffieHellman algorithm expected.");
		}
		return null;
	}

	/// <summary>
	/// Reflection wraps errors from Create in TargetInvocationException, and the inner exception
	/// becomes the cause of a CryptographicException.
	/// </summary>
	public static EcdhAlgorithm GenerateFromCurve(ECCurve curve)
	{
		object instance;
		try
		{
			instance = createFromCurveMethod.Invoke(null, new object[] { curve });
		}
		catch (TargetInvocationException ex)
		{
			throw new CryptographicException("Unable to generate key.", ex.InnerException);
		}
		return Wrap(instance, true, true);
	}

	public static EcdhAlgorithm FromParameters(ECParameters parameters)
	{
		object instance;
		try
		{
			instance = createFromParametersMethod.Invoke(null, new object[] { parameters });
		}
		catch (TargetInvocationException ex)
		{
			throw new CryptographicException("Unable initialize from parameters.", ex.InnerException);
		}
		return Wrap(instance, true, true);
	}

	private EcdhAlgorithm(AsymmetricAlgorithm algorithm, MethodInfo deriveMethod, bool ownsAlgorithm) : base(algorithm, ownsAlgorithm)
	{
		this.deriveSecretMethod = deriveMethod;
	}

	public override AsymmetricKeyAlgorithmId AlgorithmId
	{
		get
		{
			return AsymmetricKeyAlgorithmId.ECDH;
		}
	}

	public override string SshName
	{
		get
		{
			return "ecdh-sha2-" + this.CurveName;
		}
	}

	public virtual byte[] DeriveSecret(byte[] publicKey)
	{
		// The decoded key is tagged with this key's curve name before conversion, so the peer
		// instance is built on the same curve.
		KeyMaterial key = EcCurveHelper.DecodePublicKey(publicKey);
		key.AlgorithmName = this.CurveName;
		ECParameters parameters = EcCurveHelper.ToParameters(key);
		// The peer instance only supplies its PublicKey object and is disposed when the using
		// block ends.
		using (EcdhAlgorithm peer = FromParameters(parameters))
		{
			object peerPublicKey = publicKeyProperty.GetValue(peer.Algorithm);
			try
			{
				// Null is passed for the IncrementalHash argument, and a failure inside the
				// derivation returns null rather than throwing.
				return (byte[])this.deriveSecretMethod.Invoke(this.Algorithm, new object[] { peerPublicKey, null });
			}
			catch (TargetInvocationException)
			{
				return null;
			}
		}
	}

	public override ECParameters GetEcParameters(bool includePrivate)
	{
		try
		{
			return (ECParameters)exportParametersMethod.Invoke(this.Algorithm, new object[] { includePrivate });
		}
		catch (TargetInvocationException ex)
		{
			throw new CryptographicException("Unable to export parameters.", ex.InnerException);
		}
	}
}
