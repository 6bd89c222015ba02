using Rebex.Security.Cryptography;

/// <summary>
/// How data is encrypted or decrypted with an RSA key: the padding and, for OAEP, its hash, the
/// mask generation hash and the label.
/// </summary>
internal class VerificationRequest
{
	public EncryptionPadding Padding { get; set; }

	public HashingAlgorithmId HashAlgorithm { get; set; }

	public HashingAlgorithmId MgfHashAlgorithm { get; set; }

	public byte[] Label { get; set; }
}
