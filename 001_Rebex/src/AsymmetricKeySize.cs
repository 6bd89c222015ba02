/// <summary>
/// Holds an asymmetric key length in bits, with the byte length rounded up, and orders instances by
/// bit count. The static constructor builds shared instances for common sizes and then a resolver
/// that turns algorithm names into sizes. Each candidate in the resolver checks a name's family and
/// hands back a parser that strips the family prefix, reads an integer and checks it against that
/// family's range and its step of 64. A name whose number fails to parse or fails the check gives
/// null.
/// </summary>
internal class AsymmetricKeySize : System.IComparable, System.IComparable<AsymmetricKeySize>
{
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
		// Zero is accepted; only negative sizes are rejected.
		if (sizeInBits < 0)
		{
			throw new System.ArgumentOutOfRangeException("sizeInBits");
		}
		SizeInBits = sizeInBits;
		// Rounds up to whole bytes: 521 bits gives (521 + 7) / 8 = 66 bytes, and 255 bits gives
		// 32.
		SizeInBytes = (sizeInBits + 8 - 1) / 8;
	}

	public int SizeInBits
	{
		get
		{
			return sizeInBits;
		}
		private set
		{
			sizeInBits = value;
		}
	}

	public int SizeInBytes
	{
		get
		{
			return sizeInBytes;
		}
		private set
		{
			sizeInBytes = value;
		}
	}

	public static AsymmetricKeySize KeySize256Value => keySize256;

	public static AsymmetricKeySize KeySize384Value => keySize384;

	public static AsymmetricKeySize KeySize512Value => keySize512;

	public static AsymmetricKeySize KeySize521Value => keySize521;

	public static AsymmetricKeySize KeySize1024Value => keySize1024;

	public static AsymmetricKeySize KeySize2048Value => keySize2048;

	public static AsymmetricKeySize KeySize4096Value => keySize4096;

	public static AsymmetricKeySize KeySize8192Value => keySize8192;

	public static AsymmetricKeySize KeySize16384Value => keySize16384;

	public static AsymmetricKeySize KeySize255Value => keySize255;

	public static AsymmetricKeySize KeySize3072Value => keySize3072;

	/// <summary>
	/// The resolver picks the parser for the name's family, and that parser is applied to the same
	/// name. For a name routed to the RSA parser, "rsa3072" loses its first three characters,
	/// parses as 3072, passes the RSA check and becomes a new instance rather than the shared
	/// KeySize3072Value.
	/// </summary>
	public static AsymmetricKeySize FromName(string name)
	{
		return resolver.GetFactory(name)(name);
	}

	public int CompareTo(AsymmetricKeySize other)
	{
		// This is a reference check, since the class defines no == of its own. After it, null
		// sorts below any instance, and otherwise the bit counts decide.
		if (this == other)
		{
			return 0;
		}
		if (other == null)
		{
			return 1;
		}
		return SizeInBits.CompareTo(other.SizeInBits);
	}

	public int CompareTo(object obj)
	{
		if (obj == null)
		{
			return 1;
		}
		if (this == obj)
		{
			return 0;
		}
		// An object that is not a key size throws rather than being compared.
		if (!(obj is AsymmetricKeySize))
		{
			throw new System.ArgumentException(WrongTypeMessage);
		}
		return CompareTo((AsymmetricKeySize)obj);
	}

	public static bool operator <(AsymmetricKeySize left, AsymmetricKeySize right)
	{
		// Comparer.Default orders null below any instance and treats two nulls as equal before it
		// calls CompareTo, so the operators accept null operands. Here 2048 < 4096 holds because
		// comparing the bit counts gives a negative result.
		return System.Collections.Generic.Comparer<AsymmetricKeySize>.Default.Compare(left, right) < 0;
	}

	public static bool operator >(AsymmetricKeySize left, AsymmetricKeySize right)
	{
		return System.Collections.Generic.Comparer<AsymmetricKeySize>.Default.Compare(left, right) > 0;
	}

	public static bool operator <=(AsymmetricKeySize left, AsymmetricKeySize right)
	{
		return System.Collections.Generic.Comparer<AsymmetricKeySize>.Default.Compare(left, right) <= 0;
	}

	public static bool operator >=(AsymmetricKeySize left, AsymmetricKeySize right)
	{
		return System.Collections.Generic.Comparer<AsymmetricKeySize>.Default.Compare(left, right) >= 0;
	}

	public override string ToString()
	{
		return StringFormatter.Format("Key SizeInBits: {0}, Key SizeInBytes: {1}", SizeInBits, SizeInBytes);
	}

	private static void InitializeResolver()
	{
		// Reading the delegate types, each Apply fixes the leading argument. Here the integer
		// parser is bound into ParseSize, leaving the stripper, the validator and the name.
		System.Func<System.Func<string, string>, System.Func<int, bool>, string, AsymmetricKeySize> parseSize = Rebex.Utils.Functional.FuncUtils.Apply<System.Func<string, System.Tuple<bool, int?>>, System.Func<string, string>, System.Func<int, bool>, string, AsymmetricKeySize>(ParseSize, TryParseSize);
		// Binds the RSA stripper and the 512 to 16384 check, leaving a function of the name alone.
		// The DSA and DH lines below do the same with their own stripper and check.
		System.Func<string, AsymmetricKeySize> rsaSizeParser = Rebex.Utils.Functional.FuncUtils.Apply<System.Func<int, bool>, string, AsymmetricKeySize>(Rebex.Utils.Functional.FuncUtils.Apply<System.Func<string, string>, System.Func<int, bool>, string, AsymmetricKeySize>(parseSize, StripRsaPrefix), IsValidRsaKeySize);
		System.Func<string, AsymmetricKeySize> dsaSizeParser = Rebex.Utils.Functional.FuncUtils.Apply<System.Func<int, bool>, string, AsymmetricKeySize>(Rebex.Utils.Functional.FuncUtils.Apply<System.Func<string, string>, System.Func<int, bool>, string, AsymmetricKeySize>(parseSize, StripDsaPrefix), IsValidKeySizeUpTo1024);
		// The DH parser validates with IsValidDsaKeySize (512 to 4096), while the DSA parser above
		// uses the 512 to 1024 check.
		System.Func<string, AsymmetricKeySize> dhSizeParser = Rebex.Utils.Functional.FuncUtils.Apply<System.Func<int, bool>, string, AsymmetricKeySize>(Rebex.Utils.Functional.FuncUtils.Apply<System.Func<string, string>, System.Func<int, bool>, string, AsymmetricKeySize>(parseSize, StripDhPrefix), IsValidDsaKeySize);
		// Each candidate returns its parser only when the name matches its family, and null
		// otherwise.
		resolver = ResolverFactory2.Create<AsymmetricKeySize>(new System.Func<string, System.Func<string, AsymmetricKeySize>>[3]
		{
			(string name) => AlgorithmNameMatcher.IsRsa(name) ? rsaSizeParser : null,
			(string name) => AlgorithmNameMatcher.IsDsa(name) ? dsaSizeParser : null,
			(string name) => AlgorithmNameMatcher.IsDh(name) ? dhSizeParser : null
		});
	}

	/// <summary>
	/// The prefix is stripped before parsing, and validation runs only on a parsed value. A failed
	/// parse and a failed check both end in null.
	/// </summary>
	private static AsymmetricKeySize ParseSize(System.Func<string, System.Tuple<bool, int?>> parser, System.Func<string, string> stripPrefix, System.Func<int, bool> isValid, string name)
	{
		string arg = stripPrefix(name);
		System.Tuple<bool, int?> tuple = parser(arg);
		if (!tuple.Item1)
		{
			return null;
		}
		int value = tuple.Item2.Value;
		if (!isValid(value))
		{
			return null;
		}
		return new AsymmetricKeySize(value);
	}

	private static string StripRsaPrefix(string name)
	{
		return StripPrefix(name, "rsa");
	}

	private static string StripDsaPrefix(string name)
	{
		return StripPrefix(name, "dsa");
	}

	private static string StripDhPrefix(string name)
	{
		return StripPrefix(name, "dh");
	}

	private static string StripPrefix(string name, string prefix)
	{
		// Drops as many leading characters as the prefix has without comparing them, so "dh2048"
		// becomes "2048".
		return name.Substring(prefix.Length);
	}

	private static System.Tuple<bool, int?> TryParseSize(string text)
	{
		int value;
		bool parsed = ArgumentValidator.TryParseInt32(text, out value);
		// A parsed zero is carried as a null size; only the flag records whether parsing
		// succeeded.
		int? size = (value != 0) ? new int?(value) : null;
		return System.Tuple.Create<bool, int?>(parsed, size);
	}

	private static bool IsValidKeySizeUpTo1024(int size)
	{
		// Accepts 512 to 1024 inclusive in steps of 64, so 1000 fails because 1000 % 64 is 40.
		if (!IsInRange(size, 512, 1024))
		{
			return false;
		}
		return IsMultipleOf64(size);
	}

	private static bool IsValidRsaKeySize(int size)
	{
		// Accepts 512 to 16384 inclusive and a multiple of 64, so 3072 passes and 521 fails
		// because 521 % 64 is 9.
		if (!IsInRange(size, 512, 16384))
		{
			return false;
		}
		return IsMultipleOf64(size);
	}

	public static bool IsValidDsaKeySize(int size)
	{
		if (!IsInRange(size, 512, 4096))
		{
			return false;
		}
		return IsMultipleOf64(size);
	}

	private static bool IsInRange(int value, int minimum, int maximum)
	{
		if (value >= minimum)
		{
			return value <= maximum;
		}
		return false;
	}

	private static bool IsMultipleOf64(int value)
	{
		return value % 64 == 0;
	}

	/// <summary>
	/// These shared instances are read only through the KeySize...Value properties; FromName and
	/// the public constructor always create fresh objects.
	/// </summary>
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

	private static FactoryResolver<AsymmetricKeySize> resolver;

	private int sizeInBits;

	private int sizeInBytes;

	private const string WrongTypeMessage = "Object must be of type BCryptAsymmetricAlgorithmKeySize.";
}
