/*
 * Holds the inputs that KeyFactory.CreateKeyDeriver passes to Hkdf.Extract. Algorithm and Salt are
 * the first two arguments, Info is cast to int as the third, and Digest is the keyed hash that the
 * extract callback runs.
 */
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

internal class ExpandParameters
{
	private PreBaseSecret algorithm;
	private InputKeyingMaterial salt;
	private HashAlgorithm2 info;
	private HashProvider digest;

	public ExpandParameters(PreBaseSecret algorithm, InputKeyingMaterial salt, HashAlgorithm2 info, HashProvider digest)
	{
		Algorithm = algorithm;
		Salt = salt;
		Info = info;
		Digest = digest;
	}

	public PreBaseSecret Algorithm
	{
		get => algorithm;
		private set => algorithm = value;
	}

	public InputKeyingMaterial Salt
	{
		get => salt;
		private set => salt = value;
	}

	public HashAlgorithm2 Info
	{
		get => info;
		private set => info = value;
	}

	public HashProvider Digest
	{
		get => digest;
		private set => digest = value;
	}
}
