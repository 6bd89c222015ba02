namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Hash algorithms. The values are those of ChecksumAlgorithm, which is cast to this enum.
	/// </summary>
	public enum HashingAlgorithmId
	{
		None = 0,
		SHA1 = 1,
		SHA224 = 2,
		SHA256 = 3,
		SHA384 = 4,
		SHA512 = 5,
		MD4 = 6,
		MD5 = 7,
		MD5SHA1 = 8,
	}
}
