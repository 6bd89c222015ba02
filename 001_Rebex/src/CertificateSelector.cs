using System;

/// <summary>
/// Chooses and checks the certificates of a TLS handshake: the chain this end sends, the peer's
/// chain and CertificateVerify signature. A ResourceSet slot (Decoder) that it releases.
/// </summary>
internal interface CertificateSelector : IDisposable
{
}
