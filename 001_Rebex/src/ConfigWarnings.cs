using System.Security.Cryptography;

/// <summary>
/// Values the configuration's password settings produce.
/// </summary>
internal static partial class ConfigWarnings
{
	/// <summary>
	/// A new random salt of the given size in bytes (the configured password salt size).
	/// </summary>
	public static byte[] GenerateSalt(int saltSize)
	{
		return RandomNumberGenerator.GetBytes(saltSize);
	}
}
