using System;

/// <summary>
/// The record protection of the TLS 1.3 cipher suites over the platform's AEAD algorithms: 128-bit
/// keys for AES-128-GCM and the AES-128-CCM suites, 256-bit keys for AES-256-GCM and
/// ChaCha20-Poly1305, and a 12-byte IV for all (RFC 8446 section 5.3).
/// </summary>
internal sealed class LogSink : LogWriter
{
	private const int IvLengthInBytes = 12;

	public CipherSettings GetCipherSettings(CipherSuite cipherSuite)
	{
		switch (cipherSuite)
		{
			case CipherSuite.Aes128GcmSha256:
			case CipherSuite.Aes128CcmSha256:
			case CipherSuite.Aes128Ccm8Sha256:
				return new CipherSettings(128);
			case CipherSuite.Aes256GcmSha384:
			case CipherSuite.Chacha20Poly1305Sha256:
				return new CipherSettings(256);
			default:
				throw new NotSupportedException(StringFormatter.Invariant("Cipher suite {0} is not supported.", new object[] { cipherSuite }));
		}
	}

	public IvLength GetIvLength(CipherSuite cipherSuite)
	{
		GetCipherSettings(cipherSuite);
		return new IvLength(IvLengthInBytes);
	}

	public ClientEncryptor CreateEncryptor(CipherSuite cipherSuite, ClientWriteKey key) => new ClientEncryptor(cipherSuite, key);

	public ServerEncryptor CreateEncryptor(CipherSuite cipherSuite, MacKey key) => new ServerEncryptor(cipherSuite, key);

	public ClientDecryptor CreateDecryptor(CipherSuite cipherSuite, ClientWriteKey key) => new ClientDecryptor(cipherSuite, key);

	public ServerDecryptor CreateDecryptor(CipherSuite cipherSuite, MacKey key) => new ServerDecryptor(cipherSuite, key);

	public void Dispose()
	{
	}
}
