using System;

/// <summary>
/// Creates the key agreement of a named group over the own ephemeral key pair.
/// </summary>
internal interface X509SignerProvider : IDisposable
{
	KeyAgreement CreateKeyAgreement(NamedGroup namedGroup, CryptoProvider provider);
}
