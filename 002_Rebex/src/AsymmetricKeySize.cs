/*
 * Models an asymmetric key length in bits with its byte count rounded up, offers shared instances
 * for common lengths, orders lengths by bit count, and reads a length out of an RSA, DSA or DH
 * algorithm name. The static constructor creates the shared instances and then builds the resolver
 * that FromName uses. FromName passes the name to a per-family chain: strip the family prefix,
 * parse an integer, check the family's range and the multiple of 64, then build a fresh instance.
 * A parse failure, a zero or an out-of-range value gives null instead of an exception.
 */
using System;
using System.Collections.Generic;
using Rebex.Utils.Functional;

internal class AsymmetricKeySize : IComparable<AsymmetricKeySize>, IComparable
{
	/// <summary>
	/// Text of the ArgumentException that CompareTo(object) throws when handed another type.
	/// </summary>
	private const string InvalidTypeMessage = "Object must be of type BCryptAsymmetricAlgorithmKeySize.";

	private static readonly AsymmetricKeySize keySize255;
	private static readonly AsymmetricKeySize keySize256;
	private static readonly AsymmetricKeySize keySize384;
	private static readonly AsymmetricKeySize keySize512;
	private static readonly AsymmetricKeySize keySize521;
	private static readonly AsymmetricKeySize keySize1024;
	private static readonly AsymmetricKeySize keySize2048;
	private static readonly AsymmetricKeySize keySize3072;
	private static readonly AsymmetricKeySize keySize4096;
	private static readonly AsymmetricKeySize keySize8192;
	private static readonly AsymmetricKeySize keySize16384;
	/// <summary>
	/// Set once by InitializeResolver from the static constructor; FromName depends on it.
	/// </summary>
	private static FactoryResolver<AsymmetricKeySize> resolver;

	private int sizeInBits;
	private int sizeInBytes;

	static AsymmetricKeySize()
	{
		keySize255 = new AsymmetricKeySize(255);
		keySize256 = new AsymmetricKeySize(256);
		keySize384 = new AsymmetricKeySize(384);
		keySize512 = new AsymmetricKeySize(512);
		keySize521 = new AsymmetricKeySize(521);
		keySize1024 = new AsymmetricKeySize(1024);
		keySize2048 = new AsymmetricKeySize(2048);
		keySize3072 = new AsymmetricKeySize(3072);
		keySize4096 = new AsymmetricKeySize(4096);
		keySize8192 = new AsymmetricKeySize(8192);
		keySize16384 = new AsymmetricKeySize(16384);
		InitializeResolver();
	}

	public AsymmetricKeySize(int sizeInBits)
	{
		if (sizeInBits < 0)
			throw new ArgumentOutOfRangeException(nameof(sizeInBits));

		SizeInBits = sizeInBits;
		// Rounds up to whole bytes, e.g. 521 bits gives (521 + 7) / 8 = 66 bytes, 255 gives 32 and
		// 0 gives 0.
		SizeInBytes = (sizeInBits + 8 - 1) / 8;
	}

	public int SizeInBits
	{
		get => this.sizeInBits;
		private set => this.sizeInBits = value;
	}

	public int SizeInBytes
	{
		get => this.sizeInBytes;
		private set => this.sizeInBytes = value;
	}

	public static AsymmetricKeySize KeySize256 => keySize256;

	public static AsymmetricKeySize KeySize384 => keySize384;

	public static AsymmetricKeySize KeySize512 => keySize512;

	public static AsymmetricKeySize KeySize521 => keySize521;

	public static AsymmetricKeySize KeySize1024 => keySize1024;

	public static AsymmetricKeySize KeySize2048 => keySize2048;

	public static AsymmetricKeySize KeySize4096 => keySize4096;

	public static AsymmetricKeySize KeySize8192 => keySize8192;

	public static AsymmetricKeySize KeySize16384 => keySize16384;

	public static AsymmetricKeySize KeySize255 => keySize255;

	public static AsymmetricKeySize KeySize3072 => keySize3072;

	/// <summary>
	/// Yields null when the text after the family prefix does not parse or fails the family's size
	/// check.
	/// </summary>
	public static AsymmetricKeySize FromName(string name) => resolver.Resolve(name).Invoke(name);

	/// <summary>
	/// Only the bit count is compared, so two distinct instances of 2048 compare as 0; any instance
	/// sorts after null.
	/// </summary>
	public int CompareTo(AsymmetricKeySize other)
	{
		if (ReferenceEquals(this, other))
			return 0;

		if (other == null)
			return 1;

		return SizeInBits.CompareTo(other.SizeInBits);
	}

	public int CompareTo(object obj)
	{
		if (obj == null)
			return 1;

		if (ReferenceEquals(this, obj))
			return 0;

		if (!(obj is AsymmetricKeySize other))
			throw new ArgumentException(InvalidTypeMessage);

		return CompareTo(other);
	}

	/// <summary>
	/// Comparer&lt;T&gt;.Default handles nulls before calling CompareTo, so null is less than any
	/// instance and two nulls compare equal.
	/// </summary>
	public static bool operator <(AsymmetricKeySize left, AsymmetricKeySize right) => Comparer<AsymmetricKeySize>.Default.Compare(left, right) < 0;

	public static bool operator >(AsymmetricKeySize left, AsymmetricKeySize right) => Comparer<AsymmetricKeySize>.Default.Compare(left, right) > 0;

	public static bool operator <=(AsymmetricKeySize left, AsymmetricKeySize right) => Comparer<AsymmetricKeySize>.Default.Compare(left, right) <= 0;

	public static bool operator >=(AsymmetricKeySize left, AsymmetricKeySize right) => Comparer<AsymmetricKeySize>.Default.Compare(left, right) >= 0;

	public override string ToString() => StringFormatter.Format("Key SizeInBits: {0}, Key SizeInBytes: {1}", new object[] { SizeInBits, SizeInBytes });

	private static void InitializeResolver()
	{
		// Fixes TryParseSize as the parse argument of ParseSize; the chains below then fix the
		// prefix stripper and the validity check, leaving one function of the name per family.
		var parseSize = FuncUtils.Apply<Func<string, Tuple<bool, int?>>, Func<string, string>, Func<int, bool>, string, AsymmetricKeySize>(ParseSize, TryParseSize);

		var rsaSize = FuncUtils.Apply<Func<int, bool>, string, AsymmetricKeySize>(
			FuncUtils.Apply<Func<string, string>, Func<int, bool>, string, AsymmetricKeySize>(parseSize, StripRsaPrefix),
			IsValidRsaSize);

		var dsaSize = FuncUtils.Apply<Func<int, bool>, string, AsymmetricKeySize>(
			FuncUtils.Apply<Func<string, string>, Func<int, bool>, string, AsymmetricKeySize>(parseSize, StripDsaPrefix),
			IsValidDsaSize);

		var dhSize = FuncUtils.Apply<Func<int, bool>, string, AsymmetricKeySize>(
			FuncUtils.Apply<Func<string, string>, Func<int, bool>, string, AsymmetricKeySize>(parseSize, StripDhPrefix),
			IsValidDhSize);

		// Each entry returns its family's chain when the matcher accepts the name and null
		// otherwise; the entries are listed in the order RSA, DSA, DH.
		resolver = ResolverFactory.Create<AsymmetricKeySize>(new Func<string, Func<string, AsymmetricKeySize>>[]
		{
			name => AlgorithmNameMatcher.IsRsa(name) ? rsaSize : null,
			name => AlgorithmNameMatcher.IsDsa(name) ? dsaSize : null,
			name => AlgorithmNameMatcher.IsDh(name) ? dhSize : null
		});
	}

	/// <summary>
	/// Example: "rsa2048" becomes "2048", parses to 2048, passes IsValidRsaSize and yields a new
	/// instance rather than the shared KeySize2048.
	/// </summary>
	private static AsymmetricKeySize ParseSize(Func<string, Tuple<bool, int?>> parse, Func<string, string> stripPrefix, Func<int, bool> isValid, string name)
	{
		var result = parse(stripPrefix(name));
		if (!result.Item1 || !result.Item2.HasValue)
			return null;

		var size = result.Item2.Value;
		return isValid(size) ? new AsymmetricKeySize(size) : null;
	}

	private static string StripRsaPrefix(string name) => StripPrefix(name, "rsa");

	private static string StripDsaPrefix(string name) => StripPrefix(name, "dsa");

	private static string StripDhPrefix(string name) => StripPrefix(name, "dh");

	/// <summary>
	/// Drops as many leading characters as the prefix has without comparing them, so it relies on
	/// the matcher having already accepted the name.
	/// </summary>
	private static string StripPrefix(string name, string prefix) => name.Substring(prefix.Length);

	private static Tuple<bool, int?> TryParseSize(string text)
	{
		bool success = ArgumentValidator.TryParseInt(text, out int value);
		// A parsed zero becomes null, so ParseSize rejects "0" the same way as text that does not
		// parse.
		int? size = value != 0 ? value : (int?)null;
		return Tuple.Create(success, size);
	}

	/// <summary>
	/// Accepts 512 to 1024 in steps of 64, nine sizes in all; 1000 fails because 1000 % 64 is 40.
	/// </summary>
	private static bool IsValidDsaSize(int size) => IsInRange(size, 512, 1024) && IsMultipleOf64(size);

	/// <summary>
	/// 3072 passes (48 × 64); the shared 255 and 521 sizes fail every family check, so FromName
	/// never produces those lengths.
	/// </summary>
	private static bool IsValidRsaSize(int size) => IsInRange(size, 512, 16384) && IsMultipleOf64(size);

	public static bool IsValidDhSize(int size) => IsInRange(size, 512, 4096) && IsMultipleOf64(size);

	private static bool IsInRange(int value, int min, int max) => value >= min && value <= max;

	private static bool IsMultipleOf64(int value) => value % 64 == 0;
}
