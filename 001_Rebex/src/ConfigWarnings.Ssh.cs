using System.Security.Cryptography;

internal static partial class ConfigWarnings
{
	/// <summary>
	/// Random bytes from the platform's cryptographic generator (cookies, salts, padding).
	/// </summary>
	public static byte[] GetRandomBytes(int count)
	{
		return RandomNumberGenerator.GetBytes(count);
	}
}
