using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;

/// <summary>
/// Agrees the (EC)DHE shared secret of a named group between the own key pair and the peer's
/// public value, and derives the handshake secret from it (RFC 8446 section 7.1 and 7.4).
/// </summary>
internal sealed class KeyAgreement : IDisposable
{
	private readonly NamedGroup namedGroup;
	private readonly CryptoProvider provider;

	public KeyAgreement(NamedGroup namedGroup, CryptoProvider provider)
	{
		if (provider == null)
		{
			throw new ArgumentNullException(nameof(provider));
		}

		this.namedGroup = namedGroup;
		this.provider = provider;
	}

	public NamedGroup NamedGroup => namedGroup;

	/// <summary>
	/// HMAC(Salt, Z) where Z is the shared secret with the peer's public value.
	/// </summary>
	public Secret DeriveSharedSecret(Segment<byte> peerPublicKey, KeyDerivationParameters parameters)
	{
		if (parameters == null)
		{
			throw new ArgumentNullException(nameof(parameters));
		}

		if (!string.Equals(parameters.MacAlgorithm, "HMAC", StringComparison.OrdinalIgnoreCase))
		{
			throw new NotSupportedException("Unsupported key derivation function.");
		}

		byte[] sharedSecret = provider.ComputeSecret(peerPublicKey.ToArray());
		if (provider.Algorithm == AsymmetricKeyAlgorithmId.DiffieHellman)
		{
			sharedSecret = provider.PadToPrimeLength(sharedSecret);
		}

		try
		{
			using (var hmac = new HashProvider(parameters.HashAlgorithm))
			{
				hmac.SetKey(parameters.Salt);
				return new Secret((Segment<byte>)hmac.ComputeHash(sharedSecret));
			}
		}
		finally
		{
			CryptographicOperations.ZeroMemory(sharedSecret);
		}
	}

	/// <summary>
	/// The key pair belongs to its key exchange, which releases it.
	/// </summary>
	public void Dispose()
	{
	}
}
