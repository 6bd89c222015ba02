using System.Collections.Generic;

/// <summary>
/// Works out the wire length of a Certificate message's certificate_list (RFC 8446 section 4.4.2).
/// </summary>
internal static class SizeCalculator
{
	/// <summary>
	/// Each CertificateEntry takes a 3-byte length and its data, then a 2-byte length and its
	/// extension block.
	/// </summary>
	public static int GetSize(IEnumerable<CertificateEntry> entries)
	{
		int size = 0;
		foreach (CertificateEntry entry in entries)
			size += 3 + entry.SelectData().Count + 2 + entry.GetExtensionsLength();
		return size;
	}
}
