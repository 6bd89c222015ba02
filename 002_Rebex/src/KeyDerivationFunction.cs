/*
 * Computes a keyed hash over the handshake transcript. The deriver first expands the secret under
 * the FinishedSecret label, with an empty context, into a finished key. A second hash object in
 * Encoded2 mode is then keyed with that key and hashes the transcript hash bytes.
 */
using Rebex.Security.Cryptography;

internal static class KeyDerivationFunction
{
	public static DataBuffer<byte> DeriveKeyMaterial(HashServiceProvider p_hashProvider, Deriver p_deriver, Secret p_secret, TranscriptHash p_transcript, HashingAlgorithmId p_hashingAlgo)
	{
		using (var hashAlg = p_hashProvider.CreateHash(p_hashingAlgo))
		{
			var finishedKey = p_deriver.Derive(new KeyDerivationInput(p_secret, Tls13Labels.FinishedSecret, new HandshakeContext((DataBuffer<byte>)TlsMessages.EmptyBytes), (int)HashAlgorithmCache.ToHashDescriptor(p_hashingAlgo), hashAlg));

			using (var mac = p_hashProvider.CreateHash(p_hashingAlgo))
			{
				mac.Mode = SignatureMode.Encoded2;
				mac.SetKey(finishedKey.SecretBytes.ToArray());

				var id = (DataBuffer<byte>)mac.ComputeHash(p_transcript.HashBytes.ToArray());

				return id;
			}
		}
	}
}
