using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Encodes names given as text.
/// </summary>
internal static class TextEncoder
{
	/// <summary>DER encodes a distinguished name written as "CN=a, O=b, C=US".</summary>
	public static byte[] ParseDistinguishedName(string dn) => new X500DistinguishedName(dn, X500DistinguishedNameFlags.Reversed).RawData;
}
