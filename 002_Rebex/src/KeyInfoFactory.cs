/*
 * Loads key objects for one SSH key algorithm, built only for names that are known both to the
 * AlgorithmKeyBase cache and to SshKeyAlgorithm. Each loader method asks the algorithm for a fresh
 * key and imports into it.
 */
using Rebex.Security.Cryptography.Pkcs;

internal class KeyInfoFactory : IKeyLoader
{
	private readonly SshKeyAlgorithm algorithm;

	private KeyInfoFactory(SshKeyAlgorithm algorithm) => this.algorithm = algorithm;

	/// <summary>
	/// Returns null, rather than throwing, when the cached kind is None or the name has no
	/// SshKeyAlgorithm, so callers must check the result.
	/// </summary>
	public static IKeyLoader Create(string algorithmName)
	{
		ChannelKind kind = AlgorithmKeyBase.GetCachedAlgorithm(algorithmName);
		if (kind == ChannelKind.None)
			return null;

		SshKeyAlgorithm algorithm = SshKeyAlgorithm.GetByName(algorithmName);
		if (algorithm == null)
			return null;

		return new KeyInfoFactory(algorithm);
	}

	/// <summary>
	/// A new key is created on each call, so imported keys never share state.
	/// </summary>
	IKeyAlgorithm IKeyLoader.FromPrivateKey(PrivateKeyInfo privateKey)
	{
		AlgorithmKeyBase key = algorithm.CreateKey();
		key.ImportPrivateKeyInfo(privateKey);
		return key;
	}

	IKeyAlgorithm IKeyLoader.FromPublicKey(PublicKeyInfo publicKey)
	{
		AlgorithmKeyBase key = algorithm.CreateKey();
		key.ImportKey(publicKey);
		return key;
	}

	/// <summary>
	/// Calls GetPublicKeyInfo on a fresh key before returning it and discards the value it
	/// produces.
	/// </summary>
	IKeyAlgorithm IKeyLoader.Empty2()
	{
		AlgorithmKeyBase key = algorithm.CreateKey();
		key.GetPublicKeyInfo();
		return key;
	}
}
