using System;

/// <summary>
/// Gives a server the certificate authorities it names in a CertificateRequest. A ResourceSet
/// slot (Signer) that it releases.
/// </summary>
internal interface CertificateService : IDisposable
{
}
