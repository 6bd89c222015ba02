namespace Rebex.Net
{
	/// <summary>The record MAC algorithm of a TLS cipher (None for the AEAD ciphers of TLS 1.3).</summary>
	public enum TlsMacAlgorithm
	{
		None = 0,
	}
}
