/*
 * Wraps an ECDiffieHellman key that is reached only through reflection, so the code still loads
 * where that type or its members are absent. The static constructor resolves the type, its two
 * Create overloads, ExportParameters and the PublicKey property. ECDH_TYPE is set last, so
 * IsAvailable is true only when every lookup succeeded. Instances come from GenerateKey,
 * FromParameters or Wrap, all routed through Create, which also finds the key's non-public
 * DeriveSecretAgreement method. Encode turns a peer's encoded public key into a shared secret by
 * building a temporary ECDH key from it and calling that method.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;

internal class EcdhAlgorithm : EcKeyBase, IBlobEncoder
{
    /// <summary>
    /// These stay null when any lookup in the static constructor fails, and ECDH_TYPE is assigned
    /// only after all the others succeed.
    /// </summary>
    static readonly Type ECDH_TYPE;
    static readonly Type PUBLIC_KEY_TYPE;
    static readonly MethodInfo ECCURVE_CREATE;
    static readonly MethodInfo ECPARAMETERS_CREATE;
    static readonly MethodInfo EXPORT_PARAMETERS;
    static readonly PropertyInfo PROPERTY_PUBLIC_KEY;

    /// <summary>
    /// These cache the one-time curve test in IsCurveSupported; its single result is returned for
    /// every curve that takes the test path.
    /// </summary>
    private static bool s_curveTestPerformed;
    private static bool s_isCurveP256Supported;

    /// <summary>
    /// This is looked up on the runtime type of the wrapped key, since the method is non-public.
    /// </summary>
    private readonly MethodInfo _methodDeriveSecretAgreement;

    static bool IsAvailable => ECDH_TYPE != null;

    static EcdhAlgorithm()
    {
        // Any exception during lookup leaves ECDH_TYPE null, so the class reports itself
        // unavailable instead of failing type initialization.
        try
        {
            // Nothing is resolved, and ECDH is reported as unavailable, where the platform cannot
            // create an ECDiffieHellman key.
            if (!ArgumentValidator.EcdhSupported)
                return;

            // Passing false makes GetType return null rather than throw when the type is absent
            // from the assembly that holds ECDsa.
            Type ecdh = typeof(System.Security.Cryptography.ECDsa).Assembly.GetType("System.Security.Cryptography.ECDiffieHellman", false);
            if (ecdh == null)
                return;

            ECCURVE_CREATE = ecdh.GetMethod(
                    "Create",
                    BindingFlags.Static | BindingFlags.Public,
                    null,
                    new Type[] { typeof(ECCurve) },
                    null);
            // The return type is checked so that the objects produced by Invoke can later be
            // treated as ECDiffieHellman keys.
            if (ECCURVE_CREATE == null || ECCURVE_CREATE.ReturnType != ecdh)
                return;

            ECPARAMETERS_CREATE = ecdh.GetMethod(
                    "Create",
                    BindingFlags.Static | BindingFlags.Public,
                    null,
                    new Type[] { typeof(ECParameters) },
                    null);
            if (ECPARAMETERS_CREATE == null || ECPARAMETERS_CREATE.ReturnType != ecdh)
                return;

            EXPORT_PARAMETERS = ecdh.GetMethod(
                    "ExportParameters",
                    BindingFlags.Instance | BindingFlags.Public,
                    null,
                    new Type[] { typeof(bool) },
                    null);
            if (EXPORT_PARAMETERS == null || EXPORT_PARAMETERS.ReturnType != typeof(ECParameters))
                return;

            PUBLIC_KEY_TYPE = typeof(System.Security.Cryptography.ECDsa).Assembly.GetType("System.Security.Cryptography.ECDiffieHellmanPublicKey", false);
            if (PUBLIC_KEY_TYPE == null)
                return;

            PROPERTY_PUBLIC_KEY = ecdh.GetProperty(
                    "PublicKey",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty,
                    null,
                    PUBLIC_KEY_TYPE,
                    new Type[0],
                    null);
            if (PROPERTY_PUBLIC_KEY == null)
                return;
            // This is assigned only after every earlier lookup passed, which is what makes
            // IsAvailable a complete check.
            ECDH_TYPE = ecdh;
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
        if (!IsAvailable)
            return false;

        // The first group of curves is accepted without a test. The second group breaks out to a
        // single runtime test. Any other OID returns false.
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

        // A key is created from the test parameters and disposed at once, and any exception means
        // unsupported. The finally block marks the test as done whether it passed or failed, so
        // later calls return the cached flag.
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

    public static EcdhAlgorithm Wrap(AsymmetricAlgorithm key, bool ownsKey)
    {
        // Because throwExceptions is false, a key that is not ECDH, or one without a usable
        // DeriveSecretAgreement, yields null instead of an exception.
        return Create(key, false, false);
    }

    private static EcdhAlgorithm Create(object key, bool throwExceptions, bool ownsKey)
    {
        var alg = key as AsymmetricAlgorithm;
        // This requires IsAvailable, because with ECDH_TYPE null this check would throw.
        if (alg == null || !ECDH_TYPE.IsInstanceOfType(alg))
        {
            if (throwExceptions)
                throw new CryptographicException("ECDiffieHellman algorithm expected.");
            return null;
        }

        // The method must take (ECDiffieHellmanPublicKey, IncrementalHash) and return byte[]. A
        // key type without such a method is rejected.
        var methodInfo = alg.GetType().GetMethod(
            "DeriveSecretAgreement",
            BindingFlags.Instance | BindingFlags.NonPublic,
            null,
            new Type[] { PUBLIC_KEY_TYPE, typeof(IncrementalHash) },
            null);
        if (methodInfo == null || methodInfo.ReturnType != typeof(byte[]))
        {
            if (throwExceptions)
                throw new CryptographicException("Unsupported instance of ECDiffieHellman algorithm.");
            return null;
        }

        return new EcdhAlgorithm(alg, methodInfo, ownsKey);
    }

    public static EcdhAlgorithm GenerateKey(ECCurve curve)
    {
        object key;
        try
        {
            key = ECCURVE_CREATE.Invoke(null, new object[] { curve });
        }
        catch (TargetInvocationException e)
        {
            // Reflection wraps exceptions thrown by Create in TargetInvocationException.
            // Unwrapping it keeps the real cause as the inner exception.
            throw new CryptographicException("Unable to generate key.", e.InnerException);
        }

        // The new key is owned by the wrapper. A null or unsuitable result throws rather than
        // returning null.
        return Create(key, true, true);
    }

    public static EcdhAlgorithm FromParameters(ECParameters parameters)
    {
        object key;
        try
        {
            key = ECPARAMETERS_CREATE.Invoke(null, new object[] { parameters });
        }
        catch (TargetInvocationException e)
        {
            throw new CryptographicException("Unable initialize from parameters.", e.InnerException);
        }

        return Create(key, true, true);
    }

    EcdhAlgorithm(AsymmetricAlgorithm key, MethodInfo method, bool ownsKey)
        : base(key, ownsKey)
    {
        _methodDeriveSecretAgreement = method;
    }

    public override AsymmetricKeyAlgorithmId AlgorithmId => AsymmetricKeyAlgorithmId.ECDH;

    public override string ProtocolName => "ecdh-sha2-" + CurveName;

    /// <summary>
    /// The decoded point is tagged with this key's curve name, so the temporary key is built on the
    /// same curve. The temporary key is disposed by the using declaration once the secret is
    /// derived. A failure inside the derive method yields null instead of an exception.
    /// </summary>
    public virtual byte[] Encode(byte[] blob)
    {
        var pk = EcKeyConverter.Decode(blob);
        pk.Algorithm = CurveName;
        using var publicKey = FromParameters(EcKeyConverter.ToParameters(pk));

        // The temporary key's PublicKey supplies the ECDiffieHellmanPublicKey object that the
        // derive method expects as its first argument.
        object publicKeyObject = PROPERTY_PUBLIC_KEY.GetValue(publicKey.algorithm);

        try
        {
            return (byte[])_methodDeriveSecretAgreement.Invoke(algorithm, new object[] { publicKeyObject, null });
        }
        catch (TargetInvocationException)
        {
            return null;
        }
    }

    public override ECParameters ExportEcParameters(bool includePrivateParameters)
    {
        try
        {
            // As in the factories, the inner exception of the reflection wrapper is surfaced as
            // the cause.
            return (ECParameters)EXPORT_PARAMETERS.Invoke(algorithm, new object[] { includePrivateParameters });
        }
        catch (TargetInvocationException e)
        {
            throw new CryptographicException("Unable to export parameters.", e.InnerException);
        }
    }
}
