using System.Security.Cryptography;

internal static partial class ConfigWarnings
{
	/// <summary>
	/// The cryptographically strong random source.
	/// </summary>
	public static RandomNumberGenerator wcc()
	{
		return RandomNumberGenerator.Create();
	}

	/// <summary>
	/// Set when only FIPS-approved algorithms may be used. .NET here has no system-wide FIPS
	/// policy, so it is never set.
	/// </summary>
	public static bool FipsMode => false;

	public static bool nvb => FipsMode;
}
