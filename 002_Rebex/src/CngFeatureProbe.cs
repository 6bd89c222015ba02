/*
 * Checks at run time whether Diffie-Hellman, DSA and brainpool ECDSA work on this machine. DH is
 * tested by exporting a new 1024-bit key, DSA by opening its provider, and brainpool by reading a
 * new key's public info. The static constructor wraps each probe with FuncUtils.Memoize, and the
 * public availability methods call those wrapped delegates. The class also creates DH keys by SSH
 * algorithm name and tests for an empty input pair.
 */
using System;
using System.Security.Cryptography;
using Rebex.Utils.Functional;

internal static class CngFeatureProbe
{
    /// <summary>
    /// CheckStatus writes statuses as eight uppercase hex digits, so a failure with this status
    /// carries this text in its message.
    /// </summary>
    private const string NotFoundStatus = "C0000225";

    private static readonly Func<bool> EcdsaBrainpoolProbe;
    private static readonly Func<bool> DsaProbe;
    private static readonly Func<bool> DhProbe;

    static CngFeatureProbe()
    {
        EcdsaBrainpoolProbe = new Func<bool>(ProbeEcdsaBrainpool);
        EcdsaBrainpoolProbe = FuncUtils.Memoize<bool>(EcdsaBrainpoolProbe);
        DsaProbe = new Func<bool>(ProbeAlgorithmProvider);
        DsaProbe = FuncUtils.Memoize<bool>(DsaProbe);
        DhProbe = new Func<bool>(ProbeDh);
        DhProbe = FuncUtils.Memoize<bool>(DhProbe);
    }

    /// <summary>
    /// Builds the SSH name from the size, so 2048 gives "dh2048"; an unknown name returns null.
    /// </summary>
    public static DiffieHellmanKey CreateDhKey(int keySize)
    {
        SshKeyAlgorithm algorithm = SshKeyAlgorithm.GetByName(StringFormatter.Concat(new string[] { "dh", keySize.ToString() }));
        if (algorithm == null)
            return null;

        return (DiffieHellmanKey)(object)algorithm.CreateKey();
    }

    /// <summary>
    /// Sizes rejected by IsValidDhSize return false without probing; all valid sizes share one
    /// probe.
    /// </summary>
    public static bool IsDhAvailable(int keySize)
    {
        if (AsymmetricKeySize.IsValidDhSize(keySize))
            return DhProbe();

        return false;
    }

    private static bool ProbeDh()
    {
        try
        {
            // A null key makes the export throw, and the catch turns that into false, as it does
            // for any other failure.
            using (DiffieHellmanKey key = CreateDhKey(1024))
            {
                key.ExportParameters(true);
            }
            return true;
        }
        catch (Exception)
        {
        }
        return false;
    }

    private static bool ProbeAlgorithmProvider()
    {
        try
        {
            // Opening and at once closing the provider is the whole test.
            using (new AlgorithmHandle(BCryptAlgorithmName.Dsa))
            {
                return true;
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// True only on the current or legacy platform and when both arrays are empty.
    /// </summary>
    public static bool IsValidInputPair(byte[] first, byte[] second)
    {
        if (!ArgumentValidator.IsCurrentPlatform && !ArgumentValidator.IsLegacyPlatform)
            return false;

        if (first.Length != 0)
            return false;

        return second.Length == 0;
    }

    public static bool IsDsaAvailable() => DsaProbe();

    public static bool IsEcdsaBrainpoolAvailable() => EcdsaBrainpoolProbe();

    private static bool ProbeEcdsaBrainpool()
    {
        try
        {
            if (ArgumentValidator.IsLegacyPlatform)
                return false;

            SshKeyAlgorithm algorithm = SshKeyAlgorithm.GetByName("ecdsa-sha2-brainpoolp256r1");
            if (algorithm == null)
                return false;

            using (AlgorithmKeyBase key = algorithm.CreateKey())
            {
                key.GetPublicKeyInfo();
                return true;
            }
        }
        catch (CryptographicException ex)
        {
            // Other cryptographic errors are rethrown rather than turned into false.
            if (ex.Message.Contains(NotFoundStatus))
                return false;

            throw;
        }
    }
}
