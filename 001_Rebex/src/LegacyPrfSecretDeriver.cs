/*
 * Produces the 48-byte master secret by running CombinedPrfDeriveBytes over the held secret with
 * the "master secret" label.
 */
using System;
using Rebex.Net;
using Rebex.Security.Certificates;

internal class LegacyPrfSecretDeriver : SecretDeriver
{		
	private readonly byte[] secret;

	public byte[] Secret => this.secret;

	public LegacyPrfSecretDeriver(byte[] secret)
	{
		this.secret = secret;
	}

	public override byte[] Derive(TlsProtocol protocol, SignatureHashAlgorithm hashAlgorithm, byte[] seed)
	{
		// Protocol values below 771 always use the combined MD5/SHA-1 function, whatever hash was
		// requested.
		if ((int) protocol < 771)
		{
			hashAlgorithm = SignatureHashAlgorithm.MD5SHA1;
		}
		CombinedPrfDeriveBytes prf = new CombinedPrfDeriveBytes(hashAlgorithm, this.secret, "master secret", seed);
		byte[] bytes;
		try
		{
			bytes = prf.GetBytes(48);
		}
		finally
		{
			// Reset runs even when GetBytes throws, clearing the stream state.
			prf.Reset();
		}
		return bytes;
	}

	public override void Dispose()
	{
		// Zeroes the caller's array in place; Secret returns that same array, so it reads as zeros
		// afterwards.
		Array.Clear(this.secret, 0, this.secret.Length);
	}
}
