/*
 * Keeps a fixed table of three AES descriptors (CBC, ECB and GCM), built once in the static
 * constructor and only when AlgorithmFeatures reports support. Lookups use a string key made of
 * the algorithm's full name followed by the mode text. Each descriptor opens a native algorithm
 * handle with its chaining mode set. From it, the descriptor reads the legal key sizes and the
 * block length, and it keeps a sorted list of every legal key size for checks. Cipher objects come
 * from the creator delegate it was given. Random keys and IVs come from AlgorithmFeatures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary> BCrypt 对称算法与链接模式的描述 </summary>
[System.Security.SecuritySafeCritical]
internal class BCryptAlgorithmDescriptor
{
	/// <summary>
	/// Placeholder {0} takes the algorithm's full name and {1} takes the rejected size in bits, as
	/// filled in by ValidateKeySize.
	/// </summary>
	public const string KeySizeErrorFormat = "{0} - Invalid key length: {1} bits.";
	/// <summary>
	/// Stays null when AlgorithmFeatures.IsSupported is false, and LookupDescriptor checks that
	/// same flag before reading it.
	/// </summary>
	private static readonly Dictionary<string, BCryptAlgorithmDescriptor> descriptors;
	private readonly Func<BCryptAlgorithmDescriptor, ISymmetricCipher> creator;
	private readonly string chainingMode;
	/// <summary>
	/// Kept in ascending order by InitializeKeySizes, so IsLegalKeySize can binary search it and
	/// GetDefaultKeySize returns the smallest size.
	/// </summary>
	private List<int> keySizeList;
	private CipherMode? mode;
	private KeySizes[] legalKeySizes;
	private int blockLength;
	private KeySizes[] legalBlockSizes;
	private BCryptAlgorithmName algorithmName;

	static BCryptAlgorithmDescriptor()
	{
		if (!AlgorithmFeatures.IsSupported) return;

		// The CBC and ECB keys use CipherMode.ToString(), giving "CBC" and "ECB". These match the
		// keys GetDescriptor builds from a CipherMode. GCM has no CipherMode value, so its key
		// uses the literal chaining-mode text, and only the string overload of GetDescriptor can
		// reach it.
		descriptors = new Dictionary<string, BCryptAlgorithmDescriptor>(3)
		{
			{ BuildLookupKey(BCryptAlgorithmName.Aes, CipherMode.CBC.ToString()), new BCryptAlgorithmDescriptor(BCryptAlgorithmName.Aes, CipherMode.CBC, x => new CbcCipher(x)) },
			{ BuildLookupKey(BCryptAlgorithmName.Aes, CipherMode.ECB.ToString()), new BCryptAlgorithmDescriptor(BCryptAlgorithmName.Aes, CipherMode.ECB, x => new EcbCipher(x)) },
			{ BuildLookupKey(BCryptAlgorithmName.Aes, "ChainingModeGCM"), new BCryptAlgorithmDescriptor(BCryptAlgorithmName.Aes, "ChainingModeGCM", x => new GcmCipher(x)) }
		};
	}

	/// <summary>
	/// The native chaining mode comes from GetChainingModeName, while lookups key on
	/// cipherMode.ToString(). Mode is assigned after the chained constructor has set it to null, so
	/// the value given here is the one that remains.
	/// </summary>
	internal BCryptAlgorithmDescriptor(BCryptAlgorithmName algName, CipherMode cipherMode, Func<BCryptAlgorithmDescriptor, ISymmetricCipher> cipherCreator): this(algName, CryptoNativeHelpers.GetChainingModeName(cipherMode), cipherCreator) => Mode = cipherMode;

	/// <summary>
	/// Building a descriptor opens two native handles, one for key sizes and one for block length.
	/// Any provider error surfaces as an exception through ThrowOnNtStatusError.
	/// </summary>
	internal BCryptAlgorithmDescriptor(BCryptAlgorithmName algName, string chainMode, Func<BCryptAlgorithmDescriptor, ISymmetricCipher> cipherCreator)
	{
		if (algName == null) throw new ArgumentNullException("algName");
		if (string.IsNullOrEmpty(chainMode)) throw new ArgumentException("chainMode");
		if (cipherCreator == null) throw new ArgumentNullException("creator");

		// AlgorithmName and chainingMode must be assigned before the Initialize calls, because
		// CreateModeHandle reads both of them.
		AlgorithmName = algName;
		chainingMode = chainMode;
		creator = cipherCreator;
		Mode = null;
		InitializeKeySizes();
		InitializeBlockSize();
	}

	public CipherMode? Mode
	{
		get => mode;
		private set => mode = value;
	}

	public KeySizes[] LegalKeySizes
	{
		get => legalKeySizes;
		private set => legalKeySizes = value;
	}

	public int BlockLength
	{
		get => blockLength;
		private set => blockLength = value;
	}

	public KeySizes[] LegalBlockSizes
	{
		get => legalBlockSizes;
		private set => legalBlockSizes = value;
	}

	internal BCryptAlgorithmName AlgorithmName
	{
		get => algorithmName;
		private set => algorithmName = value;
	}

	/// <summary>
	/// The name text is wrapped in a new BCryptAlgorithmName, and matching uses only its FullName.
	/// Returns null when support is missing or when no entry exists for the pair.
	/// </summary>
	public static BCryptAlgorithmDescriptor GetDescriptor(string algName, CipherMode cipherMode) => LookupDescriptor(new BCryptAlgorithmName(algName), cipherMode.ToString());

	public static BCryptAlgorithmDescriptor GetDescriptor(string algName, string chainMode) => LookupDescriptor(new BCryptAlgorithmName(algName), chainMode);

	/// <summary>
	/// Each call runs the creator with this descriptor, so every call yields a new cipher object
	/// that shares the descriptor.
	/// </summary>
	public virtual ISymmetricCipher CreateAlgorithm() => creator(this);

	/// <summary> 获取此对称算法的最多强度 keySizeInBytes 个相应密钥字节的指定数组 </summary>
	public byte[] GenerateKeyBytes(int keySizeInBytes)
	{
		// Zero and negative sizes are rejected here. GenerateBytes and GenerateRandomBytes pass
		// the size on without this check.
		if (keySizeInBytes <= 0) throw new ArgumentOutOfRangeException("keySizeInBytes");
		return GenerateRandomBytes(keySizeInBytes);
	}

	/// <summary>
	/// BlockLength is used directly as the byte count of the IV.
	/// </summary>
	public byte[] GenerateIV() => GenerateRandomBytes(BlockLength);

	public void ValidateKeySize(int keySize)
	{
		if (!IsLegalKeySize(keySize)) throw new CryptographicException(StringFormatter.Format(KeySizeErrorFormat, AlgorithmName.FullName, keySize));
	}

	/// <summary>
	/// List.BinarySearch returns the index when the value is found and a negative complement
	/// otherwise, so "&gt; -1" means the size is present. This depends on keySizeList being sorted.
	/// </summary>
	public bool IsLegalKeySize(int keySize) => keySizeList.BinarySearch(keySize) > -1;

	/// <summary>
	/// Returns the smallest legal size, because the list is sorted ascending.
	/// </summary>
	public int GetDefaultKeySize() => keySizeList[0];

	public byte[] GenerateBytes(int sizeInBytes) => GenerateRandomBytes(sizeInBytes);

	/// <summary>
	/// 获取 sizeInBytes 大小的随机数组
	/// </summary>
	public byte[] GenerateRandomBytes(int sizeInBytes) => AlgorithmFeatures.GetRandomBytes(sizeInBytes);

	internal static BCryptAlgorithmDescriptor GetDescriptor(BCryptAlgorithmName algName, CipherMode cipherMode) => LookupDescriptor(algName, cipherMode.ToString());

	/// <summary>
	/// Returns null in two cases: when the feature is unsupported and when no entry matches. It
	/// throws only for a null algName.
	/// </summary>
	internal static BCryptAlgorithmDescriptor LookupDescriptor(BCryptAlgorithmName algName, string chainMode)
	{
		if (algName == null) throw new ArgumentNullException("algName");
		if (!AlgorithmFeatures.IsSupported) return null;

		var lookupKey = BuildLookupKey(algName, chainMode);
		descriptors.TryGetValue(lookupKey, out BCryptAlgorithmDescriptor descriptor);
		return descriptor;
	}

	/// <summary>
	/// The caller owns the returned handle and must dispose it. The chaining mode is passed as
	/// UTF-16 bytes together with their byte length.
	/// </summary>
	internal AlgorithmHandle CreateModeHandle()
	{
		var handle = new AlgorithmHandle(AlgorithmName);
		byte[] modeBytes = Encoding.Unicode.GetBytes(chainingMode);
		BCryptInterop.ThrowOnNtStatusError(BCryptInterop.BCryptSetProperty((BCryptInterop.SafeAlgorithmHandle)handle, "ChainingMode", modeBytes, modeBytes.Length, 0));
		return handle;
	}

	#region Private impls
	/// <summary>
	/// Plain concatenation with no separator, for example the AES full name followed by "ECB".
	/// </summary>
	private static string BuildLookupKey(BCryptAlgorithmName algName, string chainMode) => algName.FullName + chainMode;

	private void InitializeBlockSize()
	{
		// The handle is disposed right after the read. The block length becomes the only legal
		// block size, because the range has min = max and a skip of 0.
		using (var handle = CreateModeHandle()) BlockLength = CryptoNativeHelpers.GetIntProperty("BlockLength", (BCryptInterop.SafeAlgorithmHandle)handle);
		LegalBlockSizes = new[] { new KeySizes(BlockLength, BlockLength, 0) };
	}

	private void InitializeKeySizes()
	{
		LegalKeySizes = QueryLegalKeySizes();
		// Expands each KeySizes range into its individual sizes before sorting.
		keySizeList = KeySizeExtensions.EnumerateAllKeySizes(LegalKeySizes).ToList();
		keySizeList.Sort();
	}

	private KeySizes[] QueryLegalKeySizes()
	{
		using (var handle = CreateModeHandle()) return CryptoNativeHelpers.GetLegalKeySizes(handle);
	}

	#endregion
}
