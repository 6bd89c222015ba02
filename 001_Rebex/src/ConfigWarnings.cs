using System.Security.Cryptography;

/// <summary>
/// Helpers that apply configuration values: the password salt and named options of a settings
/// object.
/// </summary>
internal static class ConfigWarnings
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
}
