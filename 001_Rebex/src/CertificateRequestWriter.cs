/*
 * Acts as an extension handler that copies the provider's certificate chains into the connection
 * settings and then passes the same settings to the provider's certificate request handler.
 */
using System;

internal class CertificateRequestWriter : ExtensionHandlerBase
{
  private readonly Provider parameters;

  public CertificateRequestWriter(Provider parameters)
  {
    bool flag = parameters == null;
    bool flag2 = flag;
    if (flag2)
      throw new ArgumentNullException("parameters");
    this.parameters = parameters;
  }

  public override void HandleExtension(ConnectionSettings settings)
  {
    // The chains are set first, so the nested handler already sees them.
    settings.SetCertificateChain(parameters.CertificateChains);
    parameters.CertificateRequestHandler.HandleExtension(settings);
  }
}
