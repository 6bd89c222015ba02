/// <summary>
/// TLS 1.3 cipher suites (RFC 8446 section B.4), as their two-byte code on the wire.
/// </summary>
internal enum CipherSuite : ushort
{
	None = 0,
	Aes128GcmSha256 = 0x1301,
	Aes256GcmSha384 = 0x1302,
	Chacha20Poly1305Sha256 = 0x1303,
	Aes128CcmSha256 = 0x1304,
	Aes128Ccm8Sha256 = 0x1305,
}
