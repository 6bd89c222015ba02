using Rebex.Security.Certificates;

/// <summary>
/// The certificate chains of one TLS connection: the peer's chain (on a server, the client's
/// certificates) and this side's own chain. Either may be absent.
/// </summary>
internal class ChainHolder
{
	public ChainHolder(Optional<CertificateChain> peerChain, Optional<CertificateChain> localChain)
	{
		wof = peerChain ?? Optional<CertificateChain>.None;
		wog = localChain ?? Optional<CertificateChain>.None;
	}

	/// <summary>The peer's chain.</summary>
	public Optional<CertificateChain> wof { get; }

	/// <summary>This side's own chain.</summary>
	public Optional<CertificateChain> wog { get; }

	public Optional<CertificateChain> ClientCertificateChain => wof;

	public Optional<CertificateChain> Chain => wog;
}
