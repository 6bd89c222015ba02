namespace Rebex.Net
{
	/// <summary>The bulk encryption algorithm of a TLS cipher.</summary>
	public enum TlsBulkCipherAlgorithm
	{
		None = 0,
		AES = 1,
		Chacha20Poly1305 = 2,
	}
}
