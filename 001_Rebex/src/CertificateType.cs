/// <summary>
/// The form of a certificate entry (RFC 8446 section 4.4.2, RFC 7250), one byte on the wire.
/// </summary>
internal enum CertificateType : byte
{
	X509 = 0,
	OpenPgp = 1,
	RawPublicKey = 2,
}
