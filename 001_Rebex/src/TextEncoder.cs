using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Encodes distinguished names given as text.
/// </summary>
internal static class TextEncoder
{
	/// <summary>
	/// DER encodes a name such as "CN=a, O=b, C=US"; the last component becomes the first RDN.
	/// </summary>
	public static byte[] ParseDistinguishedName(string dn)
	{
		return new X500DistinguishedName(dn, X500DistinguishedNameFlags.Reversed).RawData;
	}
}
