using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Formats DER encoded names as text.
/// </summary>
internal static class DistinguishedNameFormatter
{
	/// <summary>Formats a DER encoded distinguished name as "CN=a, O=b, C=US".</summary>
	public static string FormatName(byte[] encoded) => new X500DistinguishedName(encoded).Name;
}
