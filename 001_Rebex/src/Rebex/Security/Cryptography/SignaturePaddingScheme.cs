namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// RSA signature padding: Default is PKCS #1 v1.5, Pss is RSASSA-PSS (RFC 8017).
	/// </summary>
	public enum SignaturePaddingScheme
	{
		Default = 0,
		Pss = 1,
	}
}
