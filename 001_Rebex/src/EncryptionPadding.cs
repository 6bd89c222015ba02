/// <summary>
/// The padding of RSA encryption: PKCS#1 v1.5 or OAEP (BCRYPT_PAD_PKCS1, BCRYPT_PAD_OAEP).
/// </summary>
internal enum EncryptionPadding
{
	Pkcs1 = 0,
	Oaep = 1,
}
