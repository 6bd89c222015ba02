namespace Rebex.Net
{
	/// <summary>
	/// Names of SSH algorithms as the protocol carries them (RFC 4253, RFC 5656, RFC 6187, RFC 8332 and
	/// the OpenSSH extensions), for the default algorithm lists of the configuration.
	/// </summary>
	public static class Ssh2Algorithm
	{
		/// <summary>
		/// ChaCha20-Poly1305 and the GCM modes are authenticated ciphers with no separate MAC, so
		/// SshCipher also reports their names as the MAC.
		/// </summary>
		public const string EncryptionChaCha20Poly1305OpenSsh = "chacha20-poly1305@openssh.com";
		public const string EncryptionGcmAes256 = "aes256-gcm@openssh.com";
		public const string EncryptionGcmAes128 = "aes128-gcm@openssh.com";
		public const string EncryptionCtrAes256 = "aes256-ctr";
		public const string EncryptionCtrAes128 = "aes128-ctr";

		/// <summary>
		/// The x509v3 names carry a certificate instead of a bare key. GetHostKeyAlgorithm maps
		/// them to the key algorithm with the Certificate flag added.
		/// </summary>
		public const string HostKeyX509V3EcdsaSha2Nistp521 = "x509v3-ecdsa-sha2-nistp521";
		public const string HostKeyX509V3EcdsaSha2Nistp384 = "x509v3-ecdsa-sha2-nistp384";
		public const string HostKeyX509V3EcdsaSha2Nistp256 = "x509v3-ecdsa-sha2-nistp256";
		public const string HostKeyX509V3RsaSha2_512 = "x509v3-rsa2048-sha512";
		public const string HostKeyX509V3RsaSha2_256 = "x509v3-rsa2048-sha256";
		public const string HostKeyX509V3SshRsa = "x509v3-ssh-rsa";
		public const string HostKeyEcdsaSha2Nistp521OpenSsh = "ecdsa-sha2-nistp521";
		public const string HostKeyEcdsaSha2Nistp384OpenSsh = "ecdsa-sha2-nistp384";
		public const string HostKeyEcdsaSha2Nistp256OpenSsh = "ecdsa-sha2-nistp256";
		public const string HostKeyEd25519OpenSsh = "ssh-ed25519";
		/// <summary>
		/// These two names use the same ssh-rsa key blob and differ only in the signature hash.
		/// </summary>
		public const string HostKeyRsaSha2_512OpenSsh = "rsa-sha2-512";
		public const string HostKeyRsaSha2_256OpenSsh = "rsa-sha2-256";
		public const string HostKeySshRsaOpenSsh = "ssh-rsa";

		public const string KexEcdhSha2Nistp521 = "ecdh-sha2-nistp521";
		public const string KexEcdhSha2Nistp384 = "ecdh-sha2-nistp384";
		public const string KexEcdhSha2Nistp256 = "ecdh-sha2-nistp256";
		public const string KexDiffieHellmanGroupExchangeSha256 = "diffie-hellman-group-exchange-sha256";
		public const string KexDiffieHellmanGroupExchangeSha1 = "diffie-hellman-group-exchange-sha1";

		/// <summary>
		/// The -etm names compute the MAC over the encrypted packet instead of the plaintext.
		/// </summary>
		public const string MacHmacSha2_256_etm = "hmac-sha2-256-etm@openssh.com";
		public const string MacHmacSha2_256_96_etm = "hmac-sha2-256-96-etm@openssh.com";
		public const string MacHmacSha2_512_etm = "hmac-sha2-512-etm@openssh.com";
		public const string MacHmacSha2_512_96_etm = "hmac-sha2-512-96-etm@openssh.com";
	}
}
