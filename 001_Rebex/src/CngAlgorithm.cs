/*
 * Identifies a CNG algorithm by its BCrypt algorithm name plus an optional provider string, which
 * the curve-based shared instances below use for a named elliptic curve. The constructor derives
 * every other form once. The provider falls back to the algorithm name, null-terminated copies are
 * prepared for native calls, and FullName combines both. HasProvider, equality, hashing and the ==
 * and != operators all rest on these values, so two separately built instances with the same names
 * compare equal.
 */
using System;

internal class CngAlgorithm : IEquatable<CngAlgorithm>
{
    /// <summary>
    /// Shared instances built with one name have no separate provider. Those built with a curve
    /// name carry it as the provider, which AlgorithmHandle sets as ECCCurveName after opening the
    /// provider.
    /// </summary>
    private static readonly CngAlgorithm s_EcdhP256 = new CngAlgorithm("ECDH_P256");
    private static readonly CngAlgorithm s_EcdhP384 = new CngAlgorithm("ECDH_P384");
    private static readonly CngAlgorithm s_EcdhP521 = new CngAlgorithm("ECDH_P521");
    private static readonly CngAlgorithm s_EcdsaP256 = new CngAlgorithm("ECDSA_P256");
    private static readonly CngAlgorithm s_EcdsaP384 = new CngAlgorithm("ECDSA_P384");
    private static readonly CngAlgorithm s_EcdsaP521 = new CngAlgorithm("ECDSA_P521");
    private static readonly CngAlgorithm s_Sha256 = new CngAlgorithm("SHA256");
    private static readonly CngAlgorithm s_Sha384 = new CngAlgorithm("SHA384");
    private static readonly CngAlgorithm s_Sha512 = new CngAlgorithm("SHA512");
    private static readonly CngAlgorithm s_EcdhBrainpoolP256 = new CngAlgorithm("ECDH", "brainpoolP256r1");
    private static readonly CngAlgorithm s_EcdhBrainpoolP384 = new CngAlgorithm("ECDH", "brainpoolP384r1");
    private static readonly CngAlgorithm s_EcdhBrainpoolP512 = new CngAlgorithm("ECDH", "brainpoolP512r1");
    private static readonly CngAlgorithm s_EcdsaBrainpoolP256 = new CngAlgorithm("ECDSA", "brainpoolP256r1");
    private static readonly CngAlgorithm s_EcdsaBrainpoolP384 = new CngAlgorithm("ECDSA", "brainpoolP384r1");
    private static readonly CngAlgorithm s_EcdsaBrainpoolP512 = new CngAlgorithm("ECDSA", "brainpoolP512r1");
    private static readonly CngAlgorithm s_EcdsaSecp256k1 = new CngAlgorithm("ECDSA", "secP256k1");
    private static readonly CngAlgorithm s_EcdhSecp256k1 = new CngAlgorithm("ECDH", "secP256k1");
    private static readonly CngAlgorithm s_EcdsaSecp256r1 = new CngAlgorithm("ECDSA", "secP256r1");
    private static readonly CngAlgorithm s_EcdhSecp256r1 = new CngAlgorithm("ECDH", "secP256r1");
    private static readonly CngAlgorithm s_EcdsaSecp384r1 = new CngAlgorithm("ECDSA", "secP384r1");
    private static readonly CngAlgorithm s_EcdhSecp384r1 = new CngAlgorithm("ECDH", "secP384r1");
    private static readonly CngAlgorithm s_EcdsaSecp521r1 = new CngAlgorithm("ECDSA", "secP521r1");
    private static readonly CngAlgorithm s_EcdhSecp521r1 = new CngAlgorithm("ECDH", "secP521r1");
    private static readonly CngAlgorithm s_EcdhCurve25519 = new CngAlgorithm("ECDH", "curve25519");
    private static readonly CngAlgorithm s_EcdsaCurve25519 = new CngAlgorithm("ECDSA", "curve25519");
    private static readonly CngAlgorithm s_Rsa = new CngAlgorithm("RSA");
    private static readonly CngAlgorithm s_Dsa = new CngAlgorithm("DSA");
    private static readonly CngAlgorithm s_Aes = new CngAlgorithm("AES");
    private static readonly CngAlgorithm s_Dh = new CngAlgorithm("DH");
    /// <summary>
    /// The algorithm and provider names are fixed at construction; the derived strings below have
    /// private setters and are only assigned in the constructor.
    /// </summary>
    private readonly string _name;
    private readonly string _providerName;
    private string _fullName;
    private string _nullTerminatedName;
    private string _nullTerminatedProvider;

    /// <summary>
    /// Throws ArgumentException for a null or empty algorithm, while a null or empty provider means
    /// none. For example, ECDH with brainpoolP256r1 gives NullTerminatedProvider brainpoolP256r1\0
    /// and FullName ECDH-brainpoolP256r1. RSA alone gives provider RSA and FullName RSA.
    /// </summary>
    public CngAlgorithm(string algorithm, string provider)
    {
        if (string.IsNullOrEmpty(algorithm))
            throw new System.ArgumentException(nameof(algorithm));
        _name = algorithm;
        NullTerminatedName = algorithm + "\0";
        _providerName = string.IsNullOrEmpty(provider) ? algorithm : provider;
        NullTerminatedProvider = _providerName + "\0";
        // FullName must be computed last, because GetFullName reads ProviderName through
        // HasProvider and would fail on a null ProviderName.
        FullName = GetFullName();
    }

    public CngAlgorithm(string algorithm) : this(algorithm, string.Empty) { }

    public string FullName
    {
        get => _fullName;
        private set => _fullName = value;
    }
    public string NullTerminatedName
    {
        get => _nullTerminatedName;
        private set => _nullTerminatedName = value;
    }
    public string NullTerminatedProvider
    {
        get => _nullTerminatedProvider;
        private set => _nullTerminatedProvider = value;
    }
    public string AlgorithmName
    {
        get => _name;
    }
    public string ProviderName
    {
        get => _providerName;
    }

    public static CngAlgorithm EcdhP256
    {
        get => s_EcdhP256;
    }
    public static CngAlgorithm EcdhP384
    {
        get => s_EcdhP384;
    }
    public static CngAlgorithm EcdhP521
    {
        get => s_EcdhP521;
    }
    public static CngAlgorithm EcdsaP256
    {
        get => s_EcdsaP256;
    }
    public static CngAlgorithm EcdsaP384
    {
        get => s_EcdsaP384;
    }
    public static CngAlgorithm EcdsaP521
    {
        get => s_EcdsaP521;
    }
    public static CngAlgorithm EcdhBrainpoolP256
    {
        get => s_EcdhBrainpoolP256;
    }
    public static CngAlgorithm EcdhBrainpoolP384
    {
        get => s_EcdhBrainpoolP384;
    }
    public static CngAlgorithm EcdhBrainpoolP512
    {
        get => s_EcdhBrainpoolP512;
    }
    public static CngAlgorithm EcdsaBrainpoolP256
    {
        get => s_EcdsaBrainpoolP256;
    }
    public static CngAlgorithm EcdsaBrainpoolP384
    {
        get => s_EcdsaBrainpoolP384;
    }
    public static CngAlgorithm EcdsaBrainpoolP512
    {
        get => s_EcdsaBrainpoolP512;
    }
    public static CngAlgorithm EcdhSecP256k1
    {
        get => s_EcdhSecp256k1;
    }
    public static CngAlgorithm EcdsaSecP256k1
    {
        get => s_EcdsaSecp256k1;
    }
    public static CngAlgorithm EcdhSecP384r1
    {
        get => s_EcdhSecp384r1;
    }
    public static CngAlgorithm EcdhSecP521r1
    {
        get => s_EcdhSecp521r1;
    }
    public static CngAlgorithm EcdsaSecP521r1
    {
        get => s_EcdsaSecp521r1;
    }

    public static CngAlgorithm EcdsaSecP384r1
    {
        get => s_EcdsaSecp384r1;
    }

    public static CngAlgorithm EcdhSecP256r1
    {
        get => s_EcdhSecp256r1;
    }

    public static CngAlgorithm EcdsaSecP256r1
    {
        get => s_EcdsaSecp256r1;
    }

    public static CngAlgorithm EcdhCurve25519
    {
        get => s_EcdhCurve25519;
    }
    public static CngAlgorithm EcdsaCurve25519
    {
        get => s_EcdsaCurve25519;
    }
    public static CngAlgorithm Rsa
    {
        get => s_Rsa;
    }
    public static CngAlgorithm Dsa
    {
        get => s_Dsa;
    }
    public static CngAlgorithm Sha256
    {
        get => s_Sha256;
    }
    public static CngAlgorithm Sha384
    {
        get => s_Sha384;
    }
    public static CngAlgorithm Sha512
    {
        get => s_Sha512;
    }
    public static CngAlgorithm Dh
    {
        get => s_Dh;
    }
    public static CngAlgorithm Aes
    {
        get => s_Aes;
    }

    /// <summary>
    /// True only when a distinct provider was given; passing the algorithm name itself as the
    /// provider, as in ECDH with ECDH, counts as no provider. The comparison is ordinal and
    /// case-sensitive.
    /// </summary>
    public bool HasProvider() => !ProviderName.Equals(AlgorithmName);

    /// <summary>
    /// Equality is by FullName alone, compared ordinally, so ECDH with curve secP256r1 equals any
    /// other instance built from the same two names.
    /// </summary>
    public bool Equals(CngAlgorithm other)
    {
        if ((object)other == null)
            return false;
        if (ReferenceEquals(this, other))
            return true;
        return string.Equals(FullName, other.FullName);
    }
    public override bool Equals(object obj)
    {
        if (obj == null)
            return false;
        if (ReferenceEquals(this, obj))
            return true;
        // Requires the exact same runtime type, so a subclass instance never equals a base
        // instance, even with the same FullName.
        if (obj.GetType() != GetType())
            return false;
        return Equals((CngAlgorithm)obj);
    }
    /// <summary>
    /// Hashes FullName, matching Equals, so instances can be used as keys in dictionaries and sets.
    /// </summary>
    public override int GetHashCode()
    {
        return FullName == null ? 0 : FullName.GetHashCode();
    }

    /// <summary>
    /// object.Equals handles null operands first (two nulls are equal, one null is not) and then
    /// calls the overridden Equals.
    /// </summary>
    public static bool operator ==(CngAlgorithm left, CngAlgorithm right)
    {
        return object.Equals(left, right);
    }
    public static bool operator !=(CngAlgorithm left, CngAlgorithm right)
    {
        return !object.Equals(left, right);
    }

    /// <summary>
    /// For example, Rsa gives RSA and EcdhCurve25519 gives ECDH-curve25519.
    /// </summary>
    private string GetFullName()
    {
        if (!HasProvider())
            return AlgorithmName;
        return StringFormatter.Format("{0}-{1}", new object[] { AlgorithmName, ProviderName });
    }
}
