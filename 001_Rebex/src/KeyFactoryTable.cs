/// <summary>
/// Maps full CNG algorithm names to factory delegates, each of which builds a new key object of one
/// kind from an SSH algorithm descriptor. The table covers 16 names: one each for DSA, RSA and DH,
/// six ECDSA curves and seven ECDH curves. All names of one kind share a factory.
/// </summary>
internal static class KeyFactoryTable
{
	static KeyFactoryTable()
	{
		// The collection initializer calls Add, which throws on a duplicate key. Every FullName
		// listed must therefore be distinct, or the type fails to initialize.
		Factories = new System.Collections.Generic.Dictionary<string, System.Func<SshAlgorithmDescriptor, AsymmetricKeyAlgorithmBase>>
		{
			{
				CngAlgorithm.Dsa.FullName,
				DsaKeyFactory
			},
			{
				CngAlgorithm.EcdhBrainpoolP256.FullName,
				EcdhKeyFactory
			},
			{
				CngAlgorithm.EcdhBrainpoolP384.FullName,
				EcdhKeyFactory
			},
			{
				CngAlgorithm.EcdhBrainpoolP512.FullName,
				EcdhKeyFactory
			},
			{
				CngAlgorithm.EcdsaBrainpoolP256.FullName,
				EcdsaKeyFactory
			},
			{
				CngAlgorithm.EcdsaBrainpoolP384.FullName,
				EcdsaKeyFactory
			},
			{
				CngAlgorithm.EcdsaBrainpoolP512.FullName,
				EcdsaKeyFactory
			},
			{
				CngAlgorithm.EcdhP256.FullName,
				EcdhKeyFactory
			},
			{
				CngAlgorithm.EcdhP384.FullName,
				EcdhKeyFactory
			},
			{
				CngAlgorithm.EcdhP521.FullName,
				EcdhKeyFactory
			},
			{
				CngAlgorithm.EcdsaP256.FullName,
				EcdsaKeyFactory
			},
			{
				CngAlgorithm.EcdsaP384.FullName,
				EcdsaKeyFactory
			},
			{
				CngAlgorithm.EcdsaP521.FullName,
				EcdsaKeyFactory
			},
			{
				CngAlgorithm.EcdhSecP256k1.FullName,
				EcdhKeyFactory
			},
			{
				CngAlgorithm.Rsa.FullName,
				RsaKeyFactory
			},
			{
				CngAlgorithm.Dh.FullName,
				DhKeyFactory
			}
		};
	}

	private static System.Collections.Generic.Dictionary<string, System.Func<SshAlgorithmDescriptor, AsymmetricKeyAlgorithmBase>> Factories;

	/// <summary>
	/// Each property get returns a new lambda, and each call to that lambda constructs a new
	/// object, so no key object is shared between callers.
	/// </summary>
	public static System.Func<SshAlgorithmDescriptor, AsymmetricKeyAlgorithmBase> DhKeyFactory => (SshAlgorithmDescriptor descriptor) =>
	{
		return new DiffieHellmanKeyExchange(descriptor);
	};

	public static System.Func<SshAlgorithmDescriptor, AsymmetricKeyAlgorithmBase> RsaKeyFactory => (SshAlgorithmDescriptor descriptor) =>
	{
		return new HashedSignatureEngine(descriptor);
	};

	public static System.Func<SshAlgorithmDescriptor, AsymmetricKeyAlgorithmBase> DsaKeyFactory => (SshAlgorithmDescriptor descriptor) =>
	{
		return new RsaSignatureKey(descriptor);
	};

	public static System.Func<SshAlgorithmDescriptor, AsymmetricKeyAlgorithmBase> EcdsaKeyFactory => (SshAlgorithmDescriptor descriptor) =>
	{
		return new SignatureHashKey(descriptor);
	};

	public static System.Func<SshAlgorithmDescriptor, AsymmetricKeyAlgorithmBase> EcdhKeyFactory => (SshAlgorithmDescriptor descriptor) =>
	{
		return new EcdhKeyExchange(descriptor);
	};
}
