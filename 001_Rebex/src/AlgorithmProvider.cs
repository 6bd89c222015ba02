using Rebex.Security.Cryptography;

/// <summary>
/// The algorithms a server session offers, and the objects that run them.
/// </summary>
internal interface AlgorithmProvider
{
	bool TryGetDHGroupParameters(int keySize, out DiffieHellmanParameters parameters);

	int[] GetDHMinimalKeySizes();

	string[] GetHostKeyAlgorithms();

	AsymmetricKeyProvider CreateHostKeySigner(string type);

	string[] GetEncryptionAlgorithms();

	CipherTransform CreateCipher(string name, bool encrypt);

	string[] GetMacAlgorithms(string cipher);

	MacAlgorithm CreateMac(string name);

	string[] GetKexAlgorithms();

	HashProvider GetKexHashAlgorithm(string algorithmName);

	string[] GetCompressionAlgorithms();

	int? GetCompressionLevel(string name);
}
