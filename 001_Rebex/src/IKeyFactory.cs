using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Makes the keys of one algorithm: a new key, or one loaded from a private or public key.
/// </summary>
internal interface IKeyFactory
{
	IPkcsKeyResult CreateKey();

	IPkcsKeyResult CreateFromPrivateKey(PrivateKeyInfo privateKey);

	IPkcsKeyResult CreateFromPublicKey(PublicKeyInfo publicKey);
}
