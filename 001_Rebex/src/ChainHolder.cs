using Rebex.Security.Certificates;

/// <summary>
/// The certificate chains of a connection: the one the peer sent and the one this end sent.
/// </summary>
internal class ChainHolder
{
	private readonly Optional<CertificateChain> remoteChain;
	private readonly Optional<CertificateChain> localChain;

	public ChainHolder(Optional<CertificateChain> remoteChain, Optional<CertificateChain> localChain)
	{
		this.remoteChain = remoteChain ?? Optional<CertificateChain>.None;
		this.localChain = localChain ?? Optional<CertificateChain>.None;
	}

	/// <summary>The chain the peer sent.</summary>
	public Optional<CertificateChain> wof => remoteChain;

	/// <summary>The chain this end sent.</summary>
	public Optional<CertificateChain> wog => localChain;

	public Optional<CertificateChain> Chain => localChain;
}
