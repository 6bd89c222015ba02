/// <summary>
/// The padding of a signature: none for DSA and ECDSA (their default), PKCS#1 v1.5 or PSS for
/// RSA (BCRYPT_PAD_PKCS1, BCRYPT_PAD_PSS).
/// </summary>
internal enum PaddingMode2
{
	None = 0,
	Pkcs1 = 1,
	Pss = 2,

	// The names the CNG key classes give the same modes.
	Default = None,
	ECDSA = None,
	PKCS = Pkcs1,
	PKCS_PSS = Pss,
}
