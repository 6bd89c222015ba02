using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Converts a private key between PKCS#8 and a CNG key blob.
/// </summary>
internal interface IKeyInfoPackager
{
	PrivateKeyInfo DecodePrivateKey(byte[] keyBlob);

	byte[] EncodePrivateKey(PrivateKeyInfo privateKeyInfo);
}
