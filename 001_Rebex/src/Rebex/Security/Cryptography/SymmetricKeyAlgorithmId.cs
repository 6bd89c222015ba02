namespace Rebex.Security.Cryptography
{
	public enum SymmetricKeyAlgorithmId
	{
		/// <summary>
		/// AES is zero, so an unset value reads as AES.
		/// </summary>
		AES = 0,
		TripleDES = 1,
	}
}
