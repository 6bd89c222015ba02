using System;

/// <summary>
/// Whether the Windows CNG layer (bcrypt) serves keys and ciphers; elsewhere they take the managed
/// path.
/// </summary>
internal static partial class ConfigWarnings
{
	/// <summary>
	/// The bcrypt provider exists only on Windows.
	/// </summary>
	public static bool IsCngSupported => OperatingSystem.IsWindows();

	/// <summary>
	/// Whether keys may use the native provider; part of the key-type cache key.
	/// </summary>
	public static bool NativeProvider => IsCngSupported;

	public static bool ManagedOnly => !NativeProvider;

	/// <summary>
	/// Windows Vista (NT 6.0), whose CNG cannot export RSA keys in FIPS-only mode.
	/// </summary>
	public static bool IsWindowsVista => OperatingSystem.IsWindows() && Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 0;
}
