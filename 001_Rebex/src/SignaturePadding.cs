using Rebex.Security.Certificates;

/// <summary>
/// How a hash is signed or a signature checked: the padding, the hash the signature is over and,
/// for PSS, the mask generation hash and the salt length.
/// </summary>
internal class SignaturePadding
{
	public PaddingMode2 Padding { get; set; }

	public SignatureHashAlgorithm HashAlgorithm { get; set; }

	public SignatureHashAlgorithm MgfHashAlgorithm { get; set; }

	public int SaltLength { get; set; }
}
