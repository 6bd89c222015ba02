using System.Security.Cryptography;

/// <summary>
/// Values the configuration's password settings produce, the named options of a settings object,
/// and the process-wide cryptography settings: the random source and whether only FIPS-approved
/// algorithms may be used.
/// </summary>
internal static partial class ConfigWarnings
{
	/// <summary>
	/// Sets the named option of a settings object (e.g. "SoftwareVersion" of the algorithm policy).
	/// </summary>
	public static void SetParameter(IPropertyBag settings, string name, object value)
	{
		settings.SetValue(name, value);
	}

	/// <summary>
	/// A new random salt of the given size in bytes (the configured password salt size).
	/// </summary>
	public static byte[] GenerateSalt(int saltSize)
	{
		return RandomNumberGenerator.GetBytes(saltSize);
	}

	/// <summary>
	/// Cryptographically strong random bytes.
	/// </summary>
	public static byte[] GetRandomBytes(int length)
	{
		return RandomNumberGenerator.GetBytes(length);
	}

	/// <summary>
	/// The cryptographically strong random source.
	/// </summary>
	public static RandomNumberGenerator CreateRandomNumberGenerator()
	{
		return RandomNumberGenerator.Create();
	}

	/// <summary>
	/// Set when only FIPS-approved algorithms may be used. .NET here has no system-wide FIPS
	/// policy, so it is never set.
	/// </summary>
	public static bool FipsMode => false;
}
