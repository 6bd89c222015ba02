namespace Rebex.Security.Certificates
{
	public enum SignatureHashAlgorithm
	{
		/// <summary>
		/// Unsupported is zero, so a default value means no known hash.
		/// </summary>
		Unsupported = 0,
		MD4 = 1,
		MD5 = 2,
		SHA1 = 3,
		SHA256 = 4,
		SHA384 = 5,
		SHA512 = 6,
		MD5SHA1 = 7,
		SHA224 = 8,
	}
}
