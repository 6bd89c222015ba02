namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// How a message is signed or a signature checked: the hash of the message, the RSA padding
	/// and the encoding of a DSA or ECDSA signature.
	/// </summary>
	public class SignatureParameters
	{
		public HashingAlgorithmId HashAlgorithm { get; set; }

		public SignaturePaddingScheme PaddingScheme { get; set; }

		public SignatureFormat Format { get; set; }
	}
}
