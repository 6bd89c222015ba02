using System;

/// <summary>
/// Provides the AEAD record protection of the TLS 1.3 cipher suites: the key and IV lengths of a
/// suite (RFC 8446 section 7.3) and the record encryptors and decryptors of both sides.
/// </summary>
internal interface LogWriter : IClientEncryptorFactory, IServerEncryptorFactory, IClientDecryptorFactory, IServerDecryptorFactory, IDisposable
{
	CipherSettings GetCipherSettings(CipherSuite cipherSuite);

	IvLength GetIvLength(CipherSuite cipherSuite);
}
