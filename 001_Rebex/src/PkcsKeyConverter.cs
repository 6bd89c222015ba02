/// <summary>
/// Turns PKCS private and public key structures into key objects for one named algorithm. TryCreate
/// returns null unless the name has a cached algorithm other than the default KeyType and resolves
/// to a descriptor. Each interface method builds a fresh key from that descriptor, then imports the
/// private key, sets the public key, or calls ExportPublicKey before returning it.
/// </summary>
internal class PkcsKeyConverter : IKeyFactory
{
	public static IKeyFactory TryCreate(string name)
	{
		if (AsymmetricKeyAlgorithmBase.GetCachedAlgorithm(name) == default(KeyType))
		{
			return null;
		}
		SshAlgorithmDescriptor descriptor = SshAlgorithmDescriptor.FromName(name);
		if (descriptor != null)
		{
			return new PkcsKeyConverter(descriptor);
		}
		return null;
	}

	private PkcsKeyConverter(SshAlgorithmDescriptor descriptor)
	{
		this.descriptor = descriptor;
	}

	IPkcsKeyResult IKeyFactory.CreateFromPrivateKey(Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo privateKeyInfo)
	{
		AsymmetricKeyAlgorithmBase key = descriptor.CreateFactory();
		key.ImportPrivateKey(privateKeyInfo);
		return key;
	}

	IPkcsKeyResult IKeyFactory.CreateFromPublicKey(Rebex.Security.Cryptography.Pkcs.PublicKeyInfo publicKeyInfo)
	{
		AsymmetricKeyAlgorithmBase key = descriptor.CreateFactory();
		key.SetPublicKey(publicKeyInfo);
		return key;
	}

	IPkcsKeyResult IKeyFactory.CreateKey()
	{
		AsymmetricKeyAlgorithmBase key = descriptor.CreateFactory();
		key.ExportPublicKey();
		return key;
	}

	private readonly SshAlgorithmDescriptor descriptor;
}
