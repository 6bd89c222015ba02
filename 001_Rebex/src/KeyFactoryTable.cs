/// <summary>
/// Maps each algorithm's full name to the factory that builds the key object for a descriptor.
/// Several names share one factory.
/// </summary>
internal static class KeyFactoryTable
{
	static KeyFactoryTable()
	{
		// Keys are full algorithm names. A duplicate name would make Add throw during type
		// initialization and leave the class unusable.
		Factories = new System.Collections.Generic.Dictionary<string, System.Func<SshAlgorithmDescriptor, AsymmetricKeyAlgorithmBase>>
		{
			{
				CngAlgorithm.Dsa.FullName,
				RsaEncoderFactory
			},
			{
				CngAlgorithm.EcdhBrainpoolP256.FullName,
				EcdhEncoderFactory
			},
			{
				CngAlgorithm.EcdhBrainpoolP384.FullName,
				EcdhEncoderFactory
			},
			{
				CngAlgorithm.EcdhBrainpoolP512.FullName,
				EcdhEncoderFactory
			},
			{
				CngAlgorithm.EcdsaBrainpoolP256.FullName,
				DsaEncoderFactory
			},
			{
				CngAlgorithm.EcdsaBrainpoolP384.FullName,
				DsaEncoderFactory
			},
			{
				CngAlgorithm.EcdsaBrainpoolP512.FullName,
				DsaEncoderFactory
			},
			{
				CngAlgorithm.EcdhP256.FullName,
				EcdhEncoderFactory
			},
			{
				CngAlgorithm.EcdhP384.FullName,
				EcdhEncoderFactory
			},
			{
				CngAlgorithm.EcdhP521.FullName,
				EcdhEncoderFactory
			},
			{
				CngAlgorithm.EcdsaP256.FullName,
				DsaEncoderFactory
			},
			{
				CngAlgorithm.EcdsaP384.FullName,
				DsaEncoderFactory
			},
			{
				CngAlgorithm.EcdsaP521.FullName,
				DsaEncoderFactory
			},
			{
				CngAlgorithm.EcdhSecP256k1.FullName,
				EcdhEncoderFactory
			},
			{
				CngAlgorithm.Rsa.FullName,
				DhEncoderFactory
			},
			{
				CngAlgorithm.Dh.FullName,
				EcdsaEncoderFactory
			}
		};
	}

	private static System.Collections.Generic.Dictionary<string, System.Func<SshAlgorithmDescriptor, AsymmetricKeyAlgorithmBase>> Factories;

	/// <summary>
	/// Each factory property returns a new delegate on every read, and each delegate call builds a
	/// new key object for the given descriptor.
	/// </summary>
	public static System.Func<SshAlgorithmDescriptor, AsymmetricKeyAlgorithmBase> EcdsaEncoderFactory => (SshAlgorithmDescriptor descriptor) =>
	{
		return new DiffieHellmanKeyExchange(descriptor);
	};

	public static System.Func<SshAlgorithmDescriptor, AsymmetricKeyAlgorithmBase> DhEncoderFactory => (SshAlgorithmDescriptor descriptor) =>
	{
		return new HashedSignatureEngine(descriptor);
	};

	public static System.Func<SshAlgorithmDescriptor, AsymmetricKeyAlgorithmBase> RsaEncoderFactory => (SshAlgorithmDescriptor descriptor) =>
	{
		return new RsaSignatureKey(descriptor);
	};

	public static System.Func<SshAlgorithmDescriptor, AsymmetricKeyAlgorithmBase> DsaEncoderFactory => (SshAlgorithmDescriptor descriptor) =>
	{
		return new SignatureHashKey(descriptor);
	};

	public static System.Func<SshAlgorithmDescriptor, AsymmetricKeyAlgorithmBase> EcdhEncoderFactory => (SshAlgorithmDescriptor descriptor) =>
	{
		return new EcdhKeyExchange(descriptor);
	};
}
