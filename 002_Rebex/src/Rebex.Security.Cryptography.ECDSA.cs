/*
 * Wraps a System.Security.Cryptography.ECDsa key for signing and verifying hashes. The static
 * constructor resolves the two ECDsa.Create overloads by reflection. FromCurve and FromParameters
 * call those overloads to make keys the wrapper owns, while FromAlgorithm wraps an existing key
 * with ownership chosen by the caller. IsCurveSupported follows the ECDH check, running one cached
 * test for the curves outside the directly accepted group. Signing and verifying accept only the
 * padding scheme SignStatus.Invalid.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;

internal class EcdsaAlgorithm : EcKeyBase
{
    static readonly MethodInfo ECCURVE_CREATE;
    static readonly MethodInfo ECPARAMETERS_CREATE;

    private static bool s_curveTestPerformed;
    private static bool s_isCurveP256Supported;

    static EcdsaAlgorithm()
    {
        // Any exception is swallowed so that a lookup failure does not break type initialization.
        try
        {
            Type ecdsa = typeof(System.Security.Cryptography.ECDsa);

            ECCURVE_CREATE = ecdsa.GetMethod(
                "Create",
                BindingFlags.Static | BindingFlags.Public,
                null,
                new Type[] { typeof(ECCurve) },
                null);
            if (ECCURVE_CREATE == null || ECCURVE_CREATE.ReturnType != ecdsa)
                return;

            ECPARAMETERS_CREATE = ecdsa.GetMethod(
                "Create",
                BindingFlags.Static | BindingFlags.Public,
                null,
                new Type[] { typeof(ECParameters) },
                null);
            if (ECPARAMETERS_CREATE == null || ECPARAMETERS_CREATE.ReturnType != ecdsa)
            {
                return;
            }
        }
        catch
        {
            /* do nothing */
        }
    }

    /// <summary>
    /// Determines whether the curve with the specified name is supported.
    /// </summary>
    public static bool IsCurveSupported(string oid)
    {
        // Unlike the ECDH version, no availability check runs first. The first group returns true
        // directly, and the second group falls through to the cached test.
        switch (oid)
        {
            case "1.2.840.10045.3.1.7": //SecObjectIdentifiers.SecP256r1ObjectIdentifierString
            case "1.3.132.0.34": //SecObjectIdentifiers.SecP384r1ObjectIdentifierString
            case "1.3.132.0.35": //SecObjectIdentifiers.SecP521r1ObjectIdentifierString
                return true;
            case "1.3.36.3.3.2.8.1.1.7": //TeleTrusTObjectIdentifiers.BrainpoolP256r1ObjectIdentifierString
            case "1.3.36.3.3.2.8.1.1.11": //TeleTrusTObjectIdentifiers.BrainpoolP384r1ObjectIdentifierString
            case "1.3.36.3.3.2.8.1.1.13": //TeleTrusTObjectIdentifiers.BrainpoolP512r1ObjectIdentifierString
                break;
            default:
                return false;
        }

        // The test key is created and disposed at once. The finally block marks the test as
        // performed on both success and failure, so the result is computed only once.
        if (!s_curveTestPerformed)
        {
            var ecdsaParams = EcKeyConverter.CreateTestParameters();
            try
            {
                ((AsymmetricAlgorithm)ECPARAMETERS_CREATE.Invoke(null, new object[] { ecdsaParams })).Dispose();
                s_isCurveP256Supported = true;
                return true;
            }
            catch
            {
                return s_isCurveP256Supported = false;
            }
            finally
            {
                s_curveTestPerformed = true;
            }
        }

        return s_isCurveP256Supported;
    }

    public static EcdsaAlgorithm FromCurve(ECCurve curve)
    {
        // Exceptions from Create arrive wrapped in TargetInvocationException and, unlike in the
        // ECDH factories, are not unwrapped here.
        return new EcdsaAlgorithm((ECDsa)ECCURVE_CREATE.Invoke(null, new object[] { curve }), true);
    }

    public static EcdsaAlgorithm FromParameters(ECParameters eCParameters)
    {
        return new EcdsaAlgorithm((ECDsa)ECPARAMETERS_CREATE.Invoke(null, new object[] { eCParameters }), true);
    }

    public static EcdsaAlgorithm FromAlgorithm(AsymmetricAlgorithm key, bool ownsKey)
    {
        // Any key that is not an ECDsa, null included, yields null.
        if (key is ECDsa alg)
        {
            return alg != null
                ? new EcdsaAlgorithm(alg, ownsKey)
                : null;
        }

        return null;
    }

    private EcdsaAlgorithm(ECDsa key, bool ownsKey)
        : base(key, ownsKey)
    {
    }

    public override AsymmetricKeyAlgorithmId AlgorithmId => AsymmetricKeyAlgorithmId.ECDsa;

    public override string ProtocolName => "ecdsa-sha2-" + CurveName;

    /// <summary>
    /// ECDSA takes no padding, so SignStatus.Invalid is the only scheme accepted; SignHash2 and
    /// VerifyHash2 throw for any other scheme.
    /// </summary>
    public override bool IsPaddingSupported(SignatureParameters2 padding) =>
        padding.Scheme == SignStatus.Invalid;

    public override byte[] SignHash2(byte[] data, SignatureParameters2 padding)
    {
        if (padding.Scheme != SignStatus.Invalid)
            throw new CryptographicException("Padding scheme is not supported for this algorithm.");
        // The input is passed straight to ECDsa.SignHash, so the caller supplies an already
        // computed hash.
        return ((ECDsa)algorithm).SignHash(data);
    }

    public override bool VerifyHash2(byte[] data, byte[] signature, SignatureParameters2 padding)
    {
        if (padding.Scheme != SignStatus.Invalid)
            throw new CryptographicException("Padding scheme is not supported for this algorithm.");
        return ((ECDsa)algorithm).VerifyHash(data, signature);
    }

    /// <summary>
    /// ECDsa is used directly here, without reflection, because the wrapped key is known to be an
    /// ECDsa.
    /// </summary>
    public override ECParameters ExportEcParameters(bool includePrivateParameters) =>
        ((ECDsa)algorithm).ExportParameters(includePrivateParameters);
}
