/*
 * Describes one asymmetric key type: a display name, its curve kind and the alias that
 * EcKeyBlobs.GetPublicAlias returns for it, the CngAlgorithm to open, and the key algorithm id.
 * The constructor validates the inputs, and the properties are read-only afterwards.
 */
using System;
using Rebex.Security.Cryptography;

internal class CngKeyDescriptor
{
    private string _m_algName;
    private CurveKind _m_key;
    private CurveKind _m_derivedKey;
    private CngAlgorithm _m_algorithm;
    private AsymmetricKeyAlgorithmId _m_algId;

    public CngKeyDescriptor(string name, CurveKind algorithmTag, CngAlgorithm bCryptAlgorithmName, AsymmetricKeyAlgorithmId asymmetricKeyAlgorithmId)
    {
        if (bCryptAlgorithmName == null)
            throw new ArgumentNullException(nameof(bCryptAlgorithmName));

        if (string.IsNullOrEmpty(name))
            throw new ArgumentException(nameof(name));

        // A default curve kind is accepted only for RSA and DSA, which are compared by FullName
        // through Equals; every other algorithm must name a curve kind.
        if (algorithmTag == default(CurveKind)
            && !IsRsaOrDsa(bCryptAlgorithmName))
            throw new ArgumentException(nameof(algorithmTag));

        // Enum.IsDefined rejects values not declared in AsymmetricKeyAlgorithmId, such as an
        // integer cast to the enum that matches no member.
        if (!Enum.IsDefined(typeof(AsymmetricKeyAlgorithmId), asymmetricKeyAlgorithmId))
            throw new ArgumentException(nameof(asymmetricKeyAlgorithmId));

        Name = name;
        Key = algorithmTag;
        Algorithm = bCryptAlgorithmName;
        KeyAlgorithmId = asymmetricKeyAlgorithmId;
        // DerivedKey is computed from the curve kind even for RSA and DSA, where that kind may be
        // the default value.
        DerivedKey = EcKeyBlobs.GetPublicAlias(algorithmTag);
    }
    private static bool IsRsaOrDsa(CngAlgorithm algorithm)
    {
        if (!algorithm.Equals(CngAlgorithm.Rsa))
            return algorithm.Equals(CngAlgorithm.Dsa);
        return true;
    }
    public string Name
    {
        get => _m_algName;
        private set => _m_algName = value;
    }
    public CurveKind Key
    {
        get => _m_key;
        private set => _m_key = value;
    }
    public CurveKind DerivedKey
    {
        get => _m_derivedKey;
        private set => _m_derivedKey = value;
    }
    public CngAlgorithm Algorithm
    {
        get => _m_algorithm;
        private set => _m_algorithm = value;
    }

    public AsymmetricKeyAlgorithmId KeyAlgorithmId
    {
        get => _m_algId;
        private set => _m_algId = value;
    }

    public override string ToString() => StringFormatter.Format("Name: {0}", new object[] { Name });
}
