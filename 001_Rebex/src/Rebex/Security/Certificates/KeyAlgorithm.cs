namespace Rebex.Security.Certificates
{
	/// <summary>
	/// Algorithm of a certificate's public key.
	/// </summary>
	public enum KeyAlgorithm
	{
		Unsupported = 0,
		RSA = 1,
		DSA = 2,
		ECDsa = 3,
		EdDsa = 4,
	}
}
