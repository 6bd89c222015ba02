using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Converts a public key between its SubjectPublicKeyInfo and a CNG key blob.
/// </summary>
internal interface IKeyInfoFormat
{
	PublicKeyInfo DecodePublicKey(byte[] keyBlob);

	byte[] EncodePublicKey(PublicKeyInfo publicKeyInfo);
}
