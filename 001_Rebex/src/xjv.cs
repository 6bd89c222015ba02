/// <summary>
/// Whether a server asks the client for a certificate (RFC 8446 section 4.3.2): not at all (None),
/// asking for one that the client may leave out (qml), or demanding one (qmm).
/// </summary>
internal enum xjv
{
	None = 0,
	qml = 1,
	qmm = 2,
}
