using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Formats DER-encoded distinguished names as text.
/// </summary>
internal static class DistinguishedNameFormatter
{
	/// <summary>
	/// Returns a name in X.509 text form (CN=valid.example.com, O=Dummy Corp, C=US).
	/// </summary>
	public static string FormatName(byte[] encoded)
	{
		return new X500DistinguishedName(encoded).Name;
	}
}
