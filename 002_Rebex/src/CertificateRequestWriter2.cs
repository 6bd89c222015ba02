/*
 * Handler that puts the configured certificate chains on the visitor and then hands the same
 * visitor to the next handler from the parameters.
 */
using System;
using Rebex.Security.Certificates;

internal class CertificateRequestWriter2 : AbstractMessageHandler
{
	private readonly TlsParameters parameters;

	public CertificateRequestWriter2(TlsParameters parameters)
	{
		if (parameters == null) throw new ArgumentNullException(nameof(parameters));
		this.parameters = parameters;
	}

	public override void Handle(MessageVisitor visitor)
	{
		// Set before delegating so the next handler already sees the chains.
		visitor.SetCertificateChains((DataBuffer<CertificateChain>)parameters.CertificateChains);
		parameters.NextMessageHandler.Handle(visitor);
	}
}
