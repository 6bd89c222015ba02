using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

/// <summary>
/// Checks and platform facts shared by the file system code.
/// </summary>
internal static partial class ArgumentValidator
{
	/// <summary>
	/// Throws when the range does not lie inside the buffer.
	/// </summary>
	internal static void ValidateBuffer(byte[] buffer, int offset, int count)
	{
		if (buffer == null) throw new ArgumentNullException(nameof(buffer));
		if (offset < 0 || offset > buffer.Length) throw new ArgumentOutOfRangeException(nameof(offset));
		if (count < 0 || count > buffer.Length - offset) throw new ArgumentOutOfRangeException(nameof(count));
	}

	internal static void CheckBuffer(byte[] buffer, int offset, int count) => ValidateBuffer(buffer, offset, count);

	/// <summary>
	/// Whether the platform's cryptography serves elliptic-curve key agreement and signatures.
	/// </summary>
	internal static bool EcdhSupported => ecdhSupported.Value;

	internal static bool EcdsaSupported => ecdsaSupported.Value;

	private static readonly Lazy<bool> ecdhSupported = new Lazy<bool>(() => CanCreate(() => ECDiffieHellman.Create()));
	private static readonly Lazy<bool> ecdsaSupported = new Lazy<bool>(() => CanCreate(() => ECDsa.Create()));

	private static bool CanCreate(Func<IDisposable> create)
	{
		try
		{
			using (create()) return true;
		}
		catch (PlatformNotSupportedException)
		{
			return false;
		}
		catch (CryptographicException)
		{
			return false;
		}
	}

	/// <summary>
	/// The characters a file name on this platform may not hold.
	/// </summary>
	internal static char[] EnforcePathLimits() => Path.GetInvalidFileNameChars();

	// ---- argument checks ----

	internal static void CheckNotNull(object value, string name)
	{
		if (value == null)
			throw new ArgumentNullException(name);
	}

	internal static void CheckNotNullOrEmpty(string value, string name)
	{
		if (value == null)
			throw new ArgumentNullException(name);
		if (value.Length == 0)
			throw new ArgumentException("Argument cannot be empty.", name);
	}

	internal static void CheckPort(int port, string name)
	{
		if (port < 1 || port > 65535)
			throw new ArgumentOutOfRangeException(name, port, "Port is out of the range of valid values.");
	}

	internal static void CheckArraySegment(ArraySegment<byte> segment, string name)
	{
		if (segment.Array == null)
			throw new ArgumentNullException(name);
	}

	/// <summary>The buffer is not null and offset and count lie within it.</summary>
	internal static void CheckBufferRange(byte[] buffer, string bufferName, int offset, string offsetName, int count, string countName)
	{
		if (buffer == null)
			throw new ArgumentNullException(bufferName);
		if (offset < 0 || offset > buffer.Length)
			throw new ArgumentOutOfRangeException(offsetName, offset, "Argument is out of range of valid values.");
		if (count < 0 || count > buffer.Length - offset)
			throw new ArgumentOutOfRangeException(countName, count, "Argument is out of range of valid values.");
	}

	internal static bool TryParseInt32(string text, out int value)
		=> int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

	internal static int GetProcessorCount() => Environment.ProcessorCount;

	internal static Version GetAssemblyVersion(Type type) => type.Assembly.GetName().Version;

	// ---- paths and text ----

	internal static char PathSeparator => Path.DirectorySeparatorChar;

	internal static char DirectorySeparator => Path.DirectorySeparatorChar;

	internal static char AltPathSeparator => Path.AltDirectorySeparatorChar;

	internal static char BackDirectorySeparatorChar => '\\';

	internal static char ForwardDirectorySeparatorChar => '/';

	/// <summary>
	/// The wildcard characters, which a path given to the archive may hold only where a mask is
	/// meant (the web part's copies call them WildcardChars).
	/// </summary>
	internal static char[] InvalidPathChars => new[] { '*', '?' };

	internal static char[] GetInvalidPathChars() => Path.GetInvalidPathChars();

	internal static char[] GetInvalidFileNameChars() => Path.GetInvalidFileNameChars();

	/// <summary>
	/// The separators ArchiveFileList trims a local path at (the web part's copy names them
	/// DirectorySeparators).
	/// </summary>
	internal static char[] DefaultPathOptions => PathNormalizer.Separators;

	/// <summary>
	/// The full local path of path, leading separators taken off first when trimStart is set and
	/// trailing ones after when trimEnd is set; a root such as "C:\" or "/" keeps its own, so
	/// "C:\data\" gives "C:\data".
	/// </summary>
	internal static string GetFullPath(string path, char[] separators, bool trimEnd, bool trimStart)
	{
		string fullPath = Path.GetFullPath(trimStart ? path.TrimStart(separators) : path);
		if (trimEnd)
		{
			string root = Path.GetPathRoot(fullPath) ?? string.Empty;
			fullPath = root + fullPath.Substring(root.Length).TrimEnd(separators);
		}
		return fullPath;
	}

	/// <summary>The line end of this platform, announced to SFTP clients.</summary>
	internal static string NewLine => Environment.NewLine;

	// ---- platform ----

	internal static bool IsMono => Type.GetType("Mono.Runtime") != null;

	internal static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

	internal static bool IsWindows8OrLater => IsWindows && Environment.OSVersion.Version >= new Version(6, 2);

	/// <summary>Windows CNG (bcrypt/ncrypt) can be called.</summary>
	internal static bool IsCNGSupported => IsWindows;

	/// <summary>The native CNG transforms are used; elsewhere the managed ones are.</summary>
	internal static bool IsNativeCngEnabled => IsWindows;

	internal static bool IsFallbackEnabled => false;

	internal static bool IsFipsModeEnabled => false;

	/// <summary>The archive-backed storage replaces the local disk; not on this runtime.</summary>
	internal static bool gtk => false;

	internal static bool gto => false;

	internal static bool gtt => false;

	internal static bool gtv => false;
}
