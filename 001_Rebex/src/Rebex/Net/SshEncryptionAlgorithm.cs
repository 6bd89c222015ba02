using System;

namespace Rebex.Net
{
	/// <summary>
	/// Encryption algorithm families a server may allow.
	/// </summary>
	[Flags]
	public enum SshEncryptionAlgorithm
	{
		None = 0,
		AES = 1,
		AESGCM = 2,
		ChaCha20Poly1305 = 4,
		TripleDES = 8,
		Twofish = 16,
		Blowfish = 32,
		RC4 = 64,
		Any = 127,
	}
}
