/*
 * Keeps a registry of three BCrypt pairs, AES in CBC, ECB and GCM. Each descriptor asks the native
 * provider for its legal key sizes and block length while it is being built. Lookups key the
 * registry by algorithm name joined to a mode string and return null when CNG is unsupported or
 * the pair is absent. Instances open chained algorithm handles for callers, validate key sizes
 * against a sorted list, generate random keys and IVs, and create the matching chaining-mode
 * object through a stored factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Describes a BCrypt symmetric algorithm in a given chaining mode.
/// </summary>
[SecuritySafeCritical]
internal class BCryptSymmetricAlgorithmDescriptor
{
    public const string KeyLengthErrorFormat = "{0} - Invalid key length: {1} bits.";

    private static readonly Dictionary<string, BCryptSymmetricAlgorithmDescriptor> descriptors;

    private readonly Func<BCryptSymmetricAlgorithmDescriptor, IChainingModeProvider> creator;
    private readonly string chainingModeName;
    private List<int> keySizes;

    static BCryptSymmetricAlgorithmDescriptor()
    {
        // Without CNG the dictionary stays null; FindDescriptor checks the same flag before using
        // it. A native failure while building a descriptor here surfaces as a
        // TypeInitializationException.
        if (!ConfigWarnings.IsCngSupported)
            return;

        // CBC and ECB are keyed by the enum name, e.g. AES plus CBC gives AESCBC, to match
        // FindDescriptorForMode, while the constructor resolves the native mode name separately;
        // GCM is keyed by its BCrypt name.
        descriptors = new Dictionary<string, BCryptSymmetricAlgorithmDescriptor>
        {
            { MakeKey(CngAlgorithm.Aes, CipherMode.CBC.ToString()), new BCryptSymmetricAlgorithmDescriptor(CngAlgorithm.Aes, CipherMode.CBC, d => new CbcChainingMode(d)) },
            { MakeKey(CngAlgorithm.Aes, CipherMode.ECB.ToString()), new BCryptSymmetricAlgorithmDescriptor(CngAlgorithm.Aes, CipherMode.ECB, d => new EcbChainingMode(d)) },
            { MakeKey(CngAlgorithm.Aes, "ChainingModeGCM"), new BCryptSymmetricAlgorithmDescriptor(CngAlgorithm.Aes, "ChainingModeGCM", d => new GcmChainingMode(d)) }
        };
    }

    internal BCryptSymmetricAlgorithmDescriptor(CngAlgorithm algName, CipherMode mode, Func<BCryptSymmetricAlgorithmDescriptor, IChainingModeProvider> creator)
        : this(algName, NativeCryptoHelpers.GetChainingModeName(mode), creator)
    {
        // Set after the chained constructor, which sets it to null; descriptors built from a mode
        // string, such as GCM, keep null.
        ChainingMode = mode;
    }

    internal BCryptSymmetricAlgorithmDescriptor(CngAlgorithm algName, string chainMode, Func<BCryptSymmetricAlgorithmDescriptor, IChainingModeProvider> creator)
    {
        if (algName == null)
            throw new ArgumentNullException("algName");

        if (string.IsNullOrEmpty(chainMode))
            throw new ArgumentException("chainMode");

        if (creator == null)
            throw new ArgumentNullException("creator");

        this.creator = creator;
        chainingModeName = chainMode;
        AlgorithmName = algName;
        ChainingMode = null;
        // Each call opens and disposes its own chained native handle.
        InitializeKeySizes();
        InitializeBlockSizes();
    }

    public CipherMode? ChainingMode { get; private set; }

    public KeySizes[] LegalKeySizes { get; private set; }

    public int BlockLength { get; private set; }

    public KeySizes[] LegalBlockSizes { get; private set; }

    internal CngAlgorithm AlgorithmName { get; private set; }

    public static BCryptSymmetricAlgorithmDescriptor GetDescriptor(string algName, CipherMode mode) => FindDescriptor(new CngAlgorithm(algName), mode.ToString());

    public static BCryptSymmetricAlgorithmDescriptor GetDescriptor(string algName, string chainMode) => FindDescriptor(new CngAlgorithm(algName), chainMode);

    public virtual IChainingModeProvider CreateChainingMode() => creator(this);

    public byte[] GenerateKey(int keySizeInBytes)
    {
        if (keySizeInBytes <= 0)
            throw new ArgumentOutOfRangeException("keySizeInBytes");

        return RandomBytes(keySizeInBytes);
    }

    public byte[] GenerateIV() => RandomBytes(BlockLength);

    public void ValidateKeySize(int keySize)
    {
        if (!IsValidKeySize(keySize))
            throw new CryptographicException(StringFormatter.Format(KeyLengthErrorFormat, new object[] { AlgorithmName.AlgorithmName, keySize }));
    }

    /// <summary>
    /// Needs the ascending sort from InitializeKeySizes: with sizes 128, 192 and 256, a request for
    /// 192 yields index 1 and is valid, while 100 yields a negative value.
    /// </summary>
    public bool IsValidKeySize(int keySize) => keySizes.BinarySearch(keySize) > -1;

    /// <summary>
    /// Throws if the provider reported no legal sizes, since the list is then empty.
    /// </summary>
    public int GetDefaultKeySize() => keySizes[0];

    public byte[] GenerateRandomBytes(int length) => RandomBytes(length);

    public byte[] RandomBytes(int length) => ConfigWarnings.GetRandomBytes(length);

    internal static BCryptSymmetricAlgorithmDescriptor FindDescriptorForMode(CngAlgorithm algName, CipherMode mode) => FindDescriptor(algName, mode.ToString());

    internal static BCryptSymmetricAlgorithmDescriptor FindDescriptor(CngAlgorithm algName, string chainMode)
    {
        if (algName == null)
            throw new ArgumentNullException("algName");

        if (!ConfigWarnings.IsCngSupported)
            return null;

        string key = MakeKey(algName, chainMode);
        BCryptSymmetricAlgorithmDescriptor descriptor;
        descriptors.TryGetValue(key, out descriptor);
        return descriptor;
    }

    internal AlgorithmHandle CreateChainedHandle()
    {
        AlgorithmHandle handle = new AlgorithmHandle(AlgorithmName);
        // The mode name is encoded as UTF-16 for the BCrypt string property; the caller owns and
        // must dispose the returned handle.
        byte[] modeBytes = Encoding.Unicode.GetBytes(chainingModeName);
        BCryptNative.CheckStatus(BCryptNative.SetProperty(handle, "ChainingMode", modeBytes, modeBytes.Length, 0u));
        return handle;
    }

    private static string MakeKey(CngAlgorithm algName, string chainMode) => algName.AlgorithmName + chainMode;

    private void InitializeBlockSizes()
    {
        using (AlgorithmHandle handle = CreateChainedHandle())
        {
            BlockLength = NativeCryptoHelpers.GetIntProperty("BlockLength", handle);
        }

        // BlockLength is in bytes, as the IV check compares array lengths to it; the single legal
        // block size has no step.
        LegalBlockSizes = new KeySizes[] { new KeySizes(BlockLength, BlockLength, 0) };
    }

    private void InitializeKeySizes()
    {
        LegalKeySizes = QueryLegalKeySizes();
        keySizes = KeySizesExtensions.EnumerateAllLegalSizes(LegalKeySizes).ToList();
        keySizes.Sort();
    }

    private KeySizes[] QueryLegalKeySizes()
    {
        using (AlgorithmHandle handle = CreateChainedHandle())
        {
            return NativeCryptoHelpers.GetKeySizes(handle);
        }
    }
}
