/// <summary>
/// Whether a server asks the client for a certificate (RFC 8446 section 4.3.2): not at all (None),
/// asking for one that the client may leave out (Request), or demanding one (Require).
/// </summary>
internal enum ClientCertificateMode
{
	None = 0,
	Request = 1,
	Require = 2,
}
