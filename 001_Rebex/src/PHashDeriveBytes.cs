/*
 * Computes a P_hash stream with a hash keyed by the secret: each round sets A to the hash of the
 * previous A (starting from the seed), then hashes A followed by the seed to get one output block.
 * Blocks are queued in a ResultBuffer, so bytes left over from one GetBytes call are returned
 * first by the next.
 */
using System.Security.Cryptography;
using Rebex.Security.Cryptography;

internal class PHashDeriveBytes : DeriveBytes
{

	private byte[] currentA;

	private byte[] seed;

	private IHashAlgorithm hash;

	private ResultBuffer output;

	public PHashDeriveBytes(HashingAlgorithmId algorithm, byte[] secret, byte[] seed)
	{
		HashProvider provider = new HashProvider(algorithm);
		provider.Encoding = SignatureEncoding.Asn1;
		provider.SetKey(secret);
		hash = provider.CreateHashAlgorithm();
		this.seed = seed;
		output = new ResultBuffer();
		Reset();
	}

	public override void Reset()
	{
		output.Clear();
		currentA = seed;
	}

	public override byte[] GetBytes(int count)
	{
		// Works in whole blocks: 48 bytes from SHA-256 (32-byte blocks) takes two rounds, returns
		// 48 and keeps 16 for the next call.
		while (output.Length < count)
		{
			hash.Update(currentA, 0, currentA.Length);
			currentA = hash.ComputeHash();
			hash.Reset();
			hash.Update(currentA, 0, currentA.Length);
			hash.Update(seed, 0, seed.Length);
			byte[] block = hash.ComputeHash();
			hash.Reset();
			output.Write(block, 0, block.Length);
		}
		byte[] result = output.GetBytes(0, count);
		output.Discard(count);
		return result;
	}

	/// <summary>
	/// Frees the hash and clears the A value and seed references.
	/// </summary>
	public void ReleaseState()
	{
		hash.Dispose();
		currentA = null;
		seed = null;
	}
}
