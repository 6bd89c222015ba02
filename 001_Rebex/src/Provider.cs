/// <summary>
/// The TLS parameters of a connection, as the handshake reads them.
/// </summary>
internal class Provider
{
	/// <summary>Whether the server asks the client for a certificate; None unless set.</summary>
	public xjv ixj { get; set; }
}
