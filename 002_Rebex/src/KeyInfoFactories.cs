/*
 * Links BCrypt algorithm full names to delegates that wrap an SshKeyAlgorithm in a specific
 * AlgorithmKeyBase subtype. ECDH names use BlobKeyInfoFactory, ECDSA names use
 * NamedKeyInfoFactory, and DSA, RSA and DH each have their own. Each public property hands out a
 * delegate for one private constructor wrapper.
 */
using System;
using System.Collections.Generic;

internal static class KeyInfoFactories
{
	/// <summary>
	/// Filled once by the static constructor; if two names shared a FullName, Add would throw and
	/// the type would fail to initialise.
	/// </summary>
	private static Dictionary<string, Func<SshKeyAlgorithm, AlgorithmKeyBase>> factories;

	static KeyInfoFactories() => factories = new Dictionary<string, Func<SshKeyAlgorithm, AlgorithmKeyBase>>
	{
		{ BCryptAlgorithmName.Dsa.FullName, SubjectKeyInfoFactory },
		{ BCryptAlgorithmName.EcdhBrainpoolP256r1.FullName, BlobKeyInfoFactory },
		{ BCryptAlgorithmName.EcdhBrainpoolP384r1.FullName, BlobKeyInfoFactory },
		{ BCryptAlgorithmName.EcdhBrainpoolP512r1.FullName, BlobKeyInfoFactory },
		{ BCryptAlgorithmName.EcdsaBrainpoolP256r1.FullName, NamedKeyInfoFactory },
		{ BCryptAlgorithmName.EcdsaBrainpoolP384r1.FullName, NamedKeyInfoFactory },
		{ BCryptAlgorithmName.EcdsaBrainpoolP512r1.FullName, NamedKeyInfoFactory },
		{ BCryptAlgorithmName.EcdhP256.FullName, BlobKeyInfoFactory },
		{ BCryptAlgorithmName.EcdhP384.FullName, BlobKeyInfoFactory },
		{ BCryptAlgorithmName.EcdhP521.FullName, BlobKeyInfoFactory },
		{ BCryptAlgorithmName.EcdsaP256.FullName, NamedKeyInfoFactory },
		{ BCryptAlgorithmName.EcdsaP384.FullName, NamedKeyInfoFactory },
		{ BCryptAlgorithmName.EcdsaP521.FullName, NamedKeyInfoFactory },
		{ BCryptAlgorithmName.EcdhSecP256k1.FullName, BlobKeyInfoFactory },
		{ BCryptAlgorithmName.Rsa.FullName, ShortKeyInfoFactory },
		{ BCryptAlgorithmName.Dh.FullName, ExtendedKeyInfoFactory }
	};

	/// <summary>
	/// Each property read yields a new delegate for the named method, so comparing delegates by
	/// reference across reads is not meaningful.
	/// </summary>
	public static Func<SshKeyAlgorithm, AlgorithmKeyBase> ExtendedKeyInfoFactory => CreateDiffieHellmanKey;

	public static Func<SshKeyAlgorithm, AlgorithmKeyBase> ShortKeyInfoFactory => CreateShortKeyInfo;

	public static Func<SshKeyAlgorithm, AlgorithmKeyBase> SubjectKeyInfoFactory => CreateRsaSignatureAlgorithm;

	public static Func<SshKeyAlgorithm, AlgorithmKeyBase> NamedKeyInfoFactory => CreateRsaSignatureVerifier;

	public static Func<SshKeyAlgorithm, AlgorithmKeyBase> BlobKeyInfoFactory => CreateEcdhKeyExchange;

	/// <summary>
	/// Builds a new key object on each call; the SshKeyAlgorithm passed in is handed straight to
	/// the constructor.
	/// </summary>
	private static AlgorithmKeyBase CreateEcdhKeyExchange(SshKeyAlgorithm algorithm) => new EcdhKeyExchange(algorithm);

	private static AlgorithmKeyBase CreateRsaSignatureVerifier(SshKeyAlgorithm algorithm) => new RsaSignatureVerifier(algorithm);

	private static AlgorithmKeyBase CreateRsaSignatureAlgorithm(SshKeyAlgorithm algorithm) => new RsaSignatureAlgorithm(algorithm);

	private static AlgorithmKeyBase CreateShortKeyInfo(SshKeyAlgorithm algorithm) => new ShortKeyInfo(algorithm);

	private static AlgorithmKeyBase CreateDiffieHellmanKey(SshKeyAlgorithm algorithm) => new DiffieHellmanKey(algorithm);
}
