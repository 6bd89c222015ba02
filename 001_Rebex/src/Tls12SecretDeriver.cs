/*
 * Computes the master secret through a KeyDerivationBase using "TLS_PRF" with the ASCII "master
 * secret" label and the given seed, and disposes that object along with itself.
 */
using Rebex.Net;
using Rebex.Security.Certificates;

internal class Tls12SecretDeriver : SecretDeriver
{
	private readonly KeyDerivationBase keyDerivation;

	public Tls12SecretDeriver(KeyDerivationBase keyDerivation)
	{
		this.keyDerivation = keyDerivation;
	}

	public override byte[] Derive(TlsProtocol protocol, SignatureHashAlgorithm hashAlgorithm, byte[] seed)
	{
		KeyDerivationParameters obj = new KeyDerivationParameters
		{
			MacAlgorithm = "TLS_PRF",
			Label = CodePageProvider.Ascii.GetBytes("master secret"),
			Seed = seed,
			Protocol = (int)protocol
		};
		// The hash is set only for protocol values of 771 or above; below that it is left unset.
		if ((int)protocol >= 771)
		{
			// Uses the lowercase enum name, e.g. SHA256 becomes "sha256".
			obj.HashAlgorithm = AlgorithmIdentifierFactory.Parse(hashAlgorithm.ToString().ToLowerInvariant());
		}
		return this.keyDerivation.DeriveKey(obj);
	}

	public override void Dispose()
	{
		this.keyDerivation.Dispose();
	}
}
