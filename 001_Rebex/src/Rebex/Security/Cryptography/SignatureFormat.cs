namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Encoding of a DSA or ECDSA signature: Raw is r and s as fixed-size fields one after the
	/// other, Pkcs the DER SEQUENCE of the two INTEGERs (RFC 3279).
	/// </summary>
	public enum SignatureFormat
	{
		Raw = 0,
		Pkcs = 1,
	}
}
