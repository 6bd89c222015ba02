using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

/// <summary>
/// Holds the archive defaults and the separator and character tables derived from the creation
/// flags. Build it through Create or CreateDefault, because the constructor is private.
/// </summary>
internal class ArchiveOptions
{
	/// <summary>
	/// Static and reassigned to code page 437 each time an instance is constructed, so every
	/// instance shares the last value.
	/// </summary>
	internal static Encoding OemEncoding;

	private CharsetMode targetMode;
	private HostSystemKind hostSystem;
	private CodePage dateHandling;
	private AccessMode3 nameRule;
	private CommentRuleSet commentRule;
	private int bufferSize;
	private int threadCount;
	private bool normalizeSeparators;
	private bool preferForwardSlash;
	private bool leaveOpen;
	private int compressionLevel;
	private Encoding encoding;
	private bool autoFlush;
	private bool closesStream;
	private bool overwrite;
	private ItemType2 tempStorage;
	private bool trimLeadingSeparators;
	private bool validateNames;
	private string primarySeparator;
	private char[] separators;
	private char[] invalidChars;
	private char[] trimChars;

	/// <summary>
	/// Because the Obsolete error flag is true, any compiled use of this property fails. It only
	/// casts to and from HostSystem.
	/// </summary>
	[Obsolete("The ActionOnLinks property has been deprecated and will be removed. Use MultiFileLinkMode property instead.", true)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Browsable(false)]
	public LegacyLinkAction LegacyMode
	{
		get { return (LegacyLinkAction)HostSystem; }
		set { HostSystem = (HostSystemKind)value; }
	}

	public HostSystemKind HostSystem
	{
		get { return hostSystem; }
		set { ArgumentGuard.ValidateHostSystemKind(value, "value"); hostSystem = value; }
	}

	public CharsetMode TargetMode
	{
		get { return targetMode; }
		set { ArgumentGuard.ValidateCharsetMode(value, "value"); targetMode = value; }
	}

	[Obsolete("The RestoreFileDates property has been deprecated and will be removed. Use RestoreDateTime instead.", true)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Browsable(false)]
	public bool RestoreDateTimeFlag
	{
		// Reads true only for All. Setting false selects None, so any other CodePage value reads
		// back as false.
		get { return DateHandling == CodePage.All; }
		set { DateHandling = value ? CodePage.All : CodePage.None; }
	}

	public CodePage DateHandling
	{
		get { return dateHandling; }
		set { ArgumentValidator2.ValidateCodePage(value, "value"); dateHandling = value; }
	}

	public bool LeaveOpen
	{
		get { return leaveOpen; }
		set { leaveOpen = value; }
	}

	public int CompressionLevel
	{
		get { return compressionLevel; }
		set { compressionLevel = value; }
	}

	public Encoding Encoding
	{
		get { return encoding; }
		set { encoding = value; }
	}

	public bool AutoFlush
	{
		get { return autoFlush; }
		set { autoFlush = value; }
	}

	public AccessMode3 NameRule
	{
		get { return nameRule; }
		set { ArgumentValidator2.ValidateAccessMode(value, "value"); nameRule = value; }
	}

	public CommentRuleSet CommentRule
	{
		get { return commentRule; }
		set { ArgumentValidator2.ValidateLockMode(value, "value"); commentRule = value; }
	}

	public int ThreadCount
	{
		// A stored zero means "not yet chosen", and the value then comes from GetProcessorCount on first read.
		// The setter never stores zero, so this path runs only before any assignment.
		get
		{
			if (threadCount == 0)
				threadCount = ArgumentValidator.GetProcessorCount();
			return threadCount;
		}
		// Clamped to the range 1..ProcessorCount. For example, 0 becomes 1, and 64 on an 8-core
		// machine becomes 8.
		set { threadCount = Math.Max(1, Math.Min(value, Environment.ProcessorCount)); }
	}

	public int BufferSize
	{
		get { return bufferSize; }
		// Clamped to the range 65536..1048576. For example, 1000 becomes 65536, and 2000000
		// becomes 1048576.
		set { bufferSize = Math.Max(Math.Min(value, 1048576), 65536); }
	}

	public bool ClosesStream
	{
		get { return closesStream; }
		set { closesStream = value; }
	}

	public bool Overwrite
	{
		get { return overwrite; }
		set { overwrite = value; }
	}

	public ItemType2 TempStorage
	{
		get { return tempStorage; }
		set { tempStorage = value; }
	}

	internal bool TrimLeadingSeparators
	{
		get { return trimLeadingSeparators; }
		private set { trimLeadingSeparators = value; }
	}

	internal bool ValidateNames
	{
		get { return validateNames; }
		private set { validateNames = value; }
	}

	internal bool NormalizeSeparators
	{
		get { return normalizeSeparators; }
		// When false, TrimChars copies the current Separators. In the constructor that array is
		// still null, which is why PreferForwardSlash must be set afterwards to refill TrimChars.
		private set
		{
			normalizeSeparators = value;
			if (value)
			{
				InvalidChars = PathNormalizer.InvalidPathChars;
				TrimChars = PathNormalizer.InvalidFileNameChars;
			}
			else
			{
				InvalidChars = new char[0];
				TrimChars = Separators;
			}
		}
	}

	internal bool PreferForwardSlash
	{
		get { return preferForwardSlash; }
		private set
		{
			preferForwardSlash = value;
			if (value)
			{
				// When DirectorySeparator is a backslash, the backslash comes first and so becomes
				// PrimarySeparator.
				if (ArgumentValidator.DirectorySeparator == '\\')
					Separators = new char[] { '\\', '/' };
				else
					Separators = new char[] { '/', '\\' };
			}
			else
			{
				Separators = new char[] { '/' };
			}

			// Keeps TrimChars matching the new Separators whenever normalization is off.
			if (!NormalizeSeparators)
				TrimChars = Separators;

			// Separators always has at least one entry, so index 0 exists.
			PrimarySeparator = Separators[0].ToString();
		}
	}

	#region Stringbuilder pool

	private Stack<StringBuilder> stringBuilderPool = new Stack<StringBuilder>();

	/// <summary>
	/// The lock guards only the pool. If the pool is empty, a new builder with capacity 256 is
	/// created outside the lock.
	/// </summary>
	internal StringBuilder RentStringBuilder()
	{
		lock (stringBuilderPool)
		{
			if (stringBuilderPool.Count > 0)
				return stringBuilderPool.Pop();
		}
		return new StringBuilder(256);
	}

	/// <summary>
	/// Clears the builder before it is shared again. Each builder must be returned only once,
	/// because pushing it twice would hand the same instance to two callers.
	/// </summary>
	internal void ReturnStringBuilder(StringBuilder builder)
	{
		lock (stringBuilderPool)
		{
			builder.Length = 0;
			stringBuilderPool.Push(builder);
		}
	}

	#endregion

	/// <summary>
	/// Whether adding a directory tree gives every directory its own item, also one that holds files.
	/// </summary>
	internal bool DeleteImmediately
	{
		get { return true; }
	}

	/// <summary>
	/// How many more times a wrong password is asked for again when an item is opened.
	/// </summary>
	internal int PasswordRetryCount
	{
		get { return 2; }
	}

	/// <summary>
	/// Whether item paths compare case-sensitively: they do not, as in the ZIP tools of DOS and
	/// Windows.
	/// </summary>
	internal bool PathComparison
	{
		get { return false; }
	}

	internal string PrimarySeparator
	{
		get { return primarySeparator; }
		private set { primarySeparator = value; }
	}

	internal char[] Separators
	{
		get { return separators; }
		private set { separators = value; }
	}

	internal char[] InvalidChars
	{
		get { return invalidChars; }
		private set { invalidChars = value; }
	}

	internal char[] TrimChars
	{
		get { return trimChars; }
		private set { trimChars = value; }
	}

	#region constructor

	private ArchiveOptions(HostSystemKind hostSystem, CharsetMode targetMode, CodePage dateHandling, bool leaveOpen, bool overwrite, bool autoFlush, IArchiveOptions flags, int compressionLevel, Encoding encoding, AccessMode3 nameRule, CommentRuleSet commentRule)
	{
		// Runs on every construction, which overwrites the static OemEncoding.
		OemEncoding = CodePageProvider.GetCodePageEncoding(437);
		HostSystem = hostSystem;
		TargetMode = targetMode;
		DateHandling = dateHandling;
		LeaveOpen = leaveOpen;
		AutoFlush = autoFlush;
		CommentRule = commentRule;
		BufferSize = 524288;
		Overwrite = overwrite;
		// The order matters here: NormalizeSeparators must be set before PreferForwardSlash, since
		// the latter fixes TrimChars and PrimarySeparator based on it.
		TrimLeadingSeparators = (flags & IArchiveOptions.TrimLeadingSeparators) != 0;
		ValidateNames = (flags & IArchiveOptions.ValidateNames) != 0;
		NormalizeSeparators = (flags & IArchiveOptions.NormalizeSeparators) != 0;
		PreferForwardSlash = (flags & IArchiveOptions.PreferForwardSlash) != 0;
		CompressionLevel = compressionLevel;
		Encoding = encoding;
		NameRule = nameRule;
	}

	#endregion

	internal static IArchiveOptions DefaultFlags()
	{
		// Name validation and separator normalization are on by default. Backslash-first
		// separators are added when DirectorySeparator or AltPathSeparator is a backslash.
		IArchiveOptions flags = IArchiveOptions.ValidateNames | IArchiveOptions.NormalizeSeparators;
		if (ArgumentValidator.DirectorySeparator == '\\' || ArgumentValidator.AltPathSeparator == '\\')
			flags |= IArchiveOptions.PreferForwardSlash;
		return flags;
	}

	internal static ArchiveOptions CreateDefault()
	{
		return Create(DefaultFlags());
	}

	internal static ArchiveOptions Create(IArchiveOptions flags)
	{
		// Uses All only when neither gtt nor gtv is set, and otherwise None.
		CodePage dateHandling = (!ArgumentValidator.gtt && !ArgumentValidator.gtv) ? CodePage.All : CodePage.None;
		// Defaults are compression level 5, writing left open false, overwrite false, and
		// auto-flush true, with names encoded in windows-1252.
		return new ArchiveOptions(HostSystemKind.shq, CharsetMode.rvu, dateHandling, false, false, true, flags, 5, CodePageProvider.GetCodePageEncoding("windows-1252"), AccessMode3.Fail, CommentRuleSet.Auto);
	}
}
