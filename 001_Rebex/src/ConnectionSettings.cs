/*
 * Carries per-connection TLS options: host name, application protocols, a certificate chain and a
 * verify flag. The shorter constructor supplies an empty chain.
 */
using Rebex.Net;
using Rebex.Security.Certificates;

internal class ConnectionSettings{
	/// <summary>
	/// Initializes a new instance of the <see cref="ConnectionSettings"/> class.
	/// </summary>
	public ConnectionSettings(string name,Segment<string> applicationProtocols,bool verifyCertificate):
		this(name,applicationProtocols,Segment<CertificateChain>.Empty,verifyCertificate) {
	}
	/// <summary>
	/// Initializes a new instance of the <see cref="ConnectionSettings"/> class.
	/// </summary>
	public ConnectionSettings(string name,Segment<string> applicationProtocols,Segment<CertificateChain> certificateChain,
		bool verifyCertificate) {
			this.HostName=name;
			this.ApplicationProtocols=applicationProtocols;
			this.CertificateChain=certificateChain;
			this.VerifyCertificate=verifyCertificate;
		}

	/// <summary>
	/// This is the only way to replace the chain after construction, since its setter is private.
	/// </summary>
	public void SetCertificateChain(Segment<CertificateChain> certificateChain) { this.CertificateChain=certificateChain; }

	public string HostName { get;private set; }
	public Segment<string> ApplicationProtocols { get; private set; }
	public bool VerifyCertificate { get; private set;}
	public Segment<CertificateChain> CertificateChain { get; private set; }
	/// <summary>
	/// ExpectedChain and Alias are freely settable, and neither constructor sets them.
	/// </summary>
	public Segment<CertificateChain> ExpectedChain { get; set; }
	public string Alias { get; set; }
}
