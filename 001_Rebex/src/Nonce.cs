/// <summary>
/// The key agreements of the (EC)DHE named groups over the platform's key pairs.
/// </summary>
internal sealed class Nonce : X509SignerProvider
{
	public KeyAgreement CreateKeyAgreement(NamedGroup namedGroup, CryptoProvider provider) => new KeyAgreement(namedGroup, provider);

	public void Dispose()
	{
	}
}
