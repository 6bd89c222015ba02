using Rebex.Security.Certificates;

/// <summary>
/// The TLS parameters of a connection, as the handshake reads them.
/// </summary>
internal class Provider
{
	/// <summary>Whether the server asks the client for a certificate; None unless set.</summary>
	public ClientCertificateMode ClientCertificateMode { get; set; }

	/// <summary>The certificate chains this end may present.</summary>
	public Segment<CertificateChain> CertificateChains { get; set; }

	/// <summary>The handler that answers a server's certificate request.</summary>
	public ExtensionHandlerBase CertificateRequestHandler { get; set; }
}
