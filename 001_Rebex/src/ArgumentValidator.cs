using System;
using System.IO;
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
}
