/*
 * Keeps a process-wide registry of SSH signature and key-exchange algorithm descriptors, each
 * pairing a CNG algorithm identity and key info with a factory that builds the algorithm object.
 * When CNG is supported, the static constructor first builds the per-family resolvers and then
 * fills four shared structures: a name-to-descriptor map, a two-way map between ECDH and ECDSA
 * descriptors on the same curve, and three groups (signature algorithms, RSA sizes, key-exchange
 * algorithms). Name lookups hit the map first and otherwise fall to a family resolver that
 * creates, stores and groups a new descriptor. Each instance answers group membership through
 * memoized checks against those shared groups.
 */
using Rebex.Security.Cryptography;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Rebex.Utils.Functional;

internal partial class SshAlgorithmDescriptor
{
	/// <summary>
	/// Without CNG support nothing is built and every static field stays null; FromName and
	/// FromBCryptTraits return null before touching them. InitFactoryResolver has to run before
	/// Initialize, because any name Initialize asks for that is missing from the map is passed to
	/// factoryResolver.
	/// </summary>
	static SshAlgorithmDescriptor()
	{
		if (ConfigWarnings.IsCngSupported)
		{
			InitFactoryResolver();
			Initialize();
		}
	}

	/// <summary>
	/// Supplies a predicate that always returns true, so IsRestricted for these descriptors is
	/// simply ConfigWarnings.IsCngSupported.
	/// </summary>
	public SshAlgorithmDescriptor(CngKeyDescriptor complexName, CngKeyInfo keyInfo, Func<SshAlgorithmDescriptor, AsymmetricKeyAlgorithmBase> algFactory)
		: this(complexName, keyInfo, algFactory, () => true)
	{
	}

	/// <summary>
	/// The three membership checks are memoized, so each answer is computed on the first read of
	/// its property and then kept for this instance's lifetime, even if the groups change
	/// afterwards.
	/// </summary>
	public SshAlgorithmDescriptor(CngKeyDescriptor complexName, CngKeyInfo keyInfo, Func<SshAlgorithmDescriptor, AsymmetricKeyAlgorithmBase> algFactory, Func<bool> aesniIsOptimalFunc)
	{
		if (complexName is null)
			throw new ArgumentNullException(nameof(complexName));
		if (keyInfo is null)
			throw new ArgumentNullException(nameof(keyInfo));
		if (algFactory is null)
			throw new ArgumentNullException(nameof(algFactory));

		this.Identity = complexName;
		this.KeyInfo = keyInfo;
		this.algFactory = algFactory;
		this.IsPrimaryAvailableFactory = FuncUtils.Memoize<bool>(IsInPrimaryGroup);
		this.IsSecondaryAvailableFactory = FuncUtils.Memoize<bool>(IsInSecondaryGroup);
		this.IsTertiaryAvailableFactory = FuncUtils.Memoize<bool>(IsInTertiaryGroup);
		this.AesniIsOptimalFunc = aesniIsOptimalFunc;
	}

	/// <summary>
	/// Seeded by InitRegularDescriptors and extended by RegisterDescriptor through GetOrAdd, so
	/// only one descriptor per name survives concurrent registration.
	/// </summary>
	private static ConcurrentDictionary<string, SshAlgorithmDescriptor> namesToAlgorithmMap;
	/// <summary>
	/// After InitKeyExchangeToSignatureAssociations, each of the eight ECDH descriptors maps to the
	/// ECDSA descriptor on the same curve, and each of those ECDSA descriptors maps back.
	/// </summary>
	private static ConcurrentDictionary<SshAlgorithmDescriptor, SshAlgorithmDescriptor> keyExchangeToSignatureMap;
	/// <summary>
	/// Holds the three groups keyed by slot; each group is created on first access through its
	/// property.
	/// </summary>
	private static ConcurrentDictionary<CacheSlot, ExceptionHolder<SshAlgorithmDescriptor>> subsystems;
	/// <summary>
	/// The memoized name resolver behind FromName; every Initialize call replaces it and so
	/// discards earlier cached answers.
	/// </summary>
	private static Func<string, SshAlgorithmDescriptor> ComplexNameToDescriptorCacheInternal;
	/// <summary>
	/// Picks a family resolver for names the map does not hold.
	/// </summary>
	private static FactoryResolver<SshAlgorithmDescriptor> factoryResolver;

	private readonly Func<SshAlgorithmDescriptor, AsymmetricKeyAlgorithmBase> algFactory;
	private readonly Func<bool> IsSecondaryAvailableFactory;
	private readonly Func<bool> IsPrimaryAvailableFactory;
	private readonly Func<bool> IsTertiaryAvailableFactory;
	private readonly Func<bool> AesniIsOptimalFunc;

	private enum CacheSlot
	{
		Default = 0,
		Primary = 1,
		Secondary = 2,
		Tertiary = 3
	}

	/// <summary>
	/// For example, the ecdsa-sha2-nistp256 descriptor is placed in the primary group only, so this
	/// is true for it while IsTertiaryAvailable is false.
	/// </summary>
	public bool IsPrimaryAvailable => IsPrimaryAvailableFactory();

	public bool IsSecondaryAvailable => IsSecondaryAvailableFactory();

	public bool IsTertiaryAvailable => IsTertiaryAvailableFactory();

	/// <summary>
	/// Traced: an ecdsa-sha2-nistp256 descriptor uses the always-true default predicate, so it
	/// reports true whenever CNG is supported. A brainpool descriptor reports true only when CNG is
	/// supported, FIPS mode is off and the brainpool ECDSA probe succeeds.
	/// </summary>
	public bool IsRestricted => ConfigWarnings.IsCngSupported && AesniIsOptimalFunc();

	public CngKeyDescriptor Identity { get; private set; }
	public CngKeyInfo KeyInfo { get; private set; }

	/// <summary>
	/// All RSA sizes carry the same CNG algorithm; they differ only in KeyInfo.
	/// </summary>
	public CngAlgorithm BCryptName => Identity.Algorithm;
	public AsymmetricKeyAlgorithmId AsymmetricAlgorithmId => Identity.KeyAlgorithmId;

	/// <summary>
	/// GetOrAdd creates the group on first access. Initialize replaces subsystems, so groups
	/// created before a re-initialization are dropped.
	/// </summary>
	private static ExceptionHolder<SshAlgorithmDescriptor> TertiaryGroup
	{
		get => subsystems.GetOrAdd(CacheSlot.Tertiary, _ => new ExceptionHolder<SshAlgorithmDescriptor>());
	}

	private static ExceptionHolder<SshAlgorithmDescriptor> PrimaryGroup
	{
		get => subsystems.GetOrAdd(CacheSlot.Primary, _ => new ExceptionHolder<SshAlgorithmDescriptor>());
	}

	private static ExceptionHolder<SshAlgorithmDescriptor> SecondaryGroup
	{
		get => subsystems.GetOrAdd(CacheSlot.Secondary, _ => new ExceptionHolder<SshAlgorithmDescriptor>());
	}

	/// <summary>
	/// Returns null rather than throwing when CNG is unsupported. Otherwise the memoized resolver
	/// answers from the map or builds a descriptor through a family resolver.
	/// </summary>
	public static SshAlgorithmDescriptor FromName(string complexName)
	{
		if (complexName is null)
			throw new ArgumentNullException(nameof(complexName));

		if (!ConfigWarnings.IsCngSupported)
			return null;

		return ComplexNameToDescriptorCacheInternal(complexName);
	}

	/// <summary>
	/// Turns the traits into a name with BCryptAlgorithmTraitsToAgorithmName and resolves it
	/// exactly as FromName does.
	/// </summary>
	public static SshAlgorithmDescriptor FromBCryptTraits(AsymmetricKeyInfo bCryptAlgorithmTraits)
	{
		if (bCryptAlgorithmTraits is null)
			throw new ArgumentNullException(nameof(bCryptAlgorithmTraits));

		if (bCryptAlgorithmTraits.IsValid())
			throw new ArgumentException(nameof(bCryptAlgorithmTraits));

		if (!ConfigWarnings.IsCngSupported)
			return null;

		return FromName(BCryptAlgorithmTraitsToAgorithmName(bCryptAlgorithmTraits));
	}

	/// <summary>
	/// Returns the paired descriptor: ecdh-sha2-nistp384 gives ecdsa-sha2-nistp384, and the reverse
	/// also holds. It returns null for RSA, DSA and DH, and for any descriptor outside the eight
	/// curve pairs.
	/// </summary>
	public virtual SshAlgorithmDescriptor GetOriginal()
	{
		return GetOriginalDescriptor(this);
	}

	/// <summary>
	/// Each call invokes the stored factory again, passing this descriptor, so the factory decides
	/// whether a new algorithm object is returned.
	/// </summary>
	public virtual AsymmetricKeyAlgorithmBase CreateFactory()
	{
		return algFactory(this);
	}

	/// <summary>
	/// The order matters. subsystems is reset first so the group properties create fresh groups,
	/// and the map is filled before the association and group steps, whose FromName calls are
	/// answered from it. Calling this again builds new descriptor instances, so FromName stops
	/// returning the ones handed out before.
	/// </summary>
	public static void Initialize()
	{
		subsystems = new ConcurrentDictionary<CacheSlot, ExceptionHolder<SshAlgorithmDescriptor>>();

		ComplexNameToDescriptorCacheInternal = CreateNameResolver();
		// Wraps the resolver so each name is resolved at most once until the next Initialize.
		ComplexNameToDescriptorCacheInternal = FuncUtils.Memoize<SshAlgorithmDescriptor, string>(ComplexNameToDescriptorCacheInternal);

		InitRegularDescriptors();
		InitKeyExchangeToSignatureAssociations();
		InitTertiaryGroup();
		InitPrimaryGroup();
		InitSecondaryGroup();
	}

	public override string ToString() => StringFormatter.Format("KeyInfo: {0}, BCryptAlgorithmName: {1}", new object[] { KeyInfo, BCryptName });

	/// <summary>
	/// Traced: traits with a curve, AlgorithmId ECDsa and curve "nistp256" give
	/// "ecdsa-sha2-nistp256". Traits without a curve give the lowercased id followed by the key
	/// size, e.g. RSA with 2048 bits gives "rsa2048".
	/// </summary>
	private static string BCryptAlgorithmTraitsToAgorithmName(AsymmetricKeyInfo traits)
	{
		return traits.HasCurve ?
			StringFormatter.Concat(new string[] { traits.AlgorithmId.ToString().ToLowerInvariant(), "-", "sha2", "-", traits.Curve }) :
			StringFormatter.ConcatInvariant(new object[] { traits.AlgorithmId.ToString().ToLowerInvariant(), traits.KeySizeInBits });
	}

	private static void InitFactoryResolver()
	{
		// Wrapping the method group as a delegate lets it be composed with AddToSecondary below.
		Func<SshAlgorithmDescriptor, SshAlgorithmDescriptor> addToPrimary = AddToPrimary;
		// Judging by the delegate types, Apply binds the first argument. Here it fixes
		// RegisterDescriptor's key-info factory to CreateKeyInfo, leaving descriptor factory,
		// register action and name to be supplied.
		Func<Func<string, CngKeyInfo, SshAlgorithmDescriptor>, Func<SshAlgorithmDescriptor, SshAlgorithmDescriptor>, string, SshAlgorithmDescriptor> registerWithKeyInfo =
			FuncUtils.Apply<Func<string, CngKeyInfo>, Func<string, CngKeyInfo, SshAlgorithmDescriptor>, Func<SshAlgorithmDescriptor, SshAlgorithmDescriptor>, string, SshAlgorithmDescriptor>(RegisterDescriptor, CreateKeyInfo);

		// Binds CreateRsaDescriptor and then a register action that chains AddToPrimary and
		// AddToSecondary. The result is a name-only resolver, so a new RSA size ends up in both
		// groups.
		Func<string, SshAlgorithmDescriptor> rsaResolver = FuncUtils.Apply<Func<SshAlgorithmDescriptor, SshAlgorithmDescriptor>, string, SshAlgorithmDescriptor>(
			FuncUtils.Apply<Func<string, CngKeyInfo, SshAlgorithmDescriptor>, Func<SshAlgorithmDescriptor, SshAlgorithmDescriptor>, string, SshAlgorithmDescriptor>(registerWithKeyInfo, CreateRsaDescriptor),
			FuncUtils.Compose<SshAlgorithmDescriptor, SshAlgorithmDescriptor, SshAlgorithmDescriptor>(addToPrimary, AddToSecondary));

		// New DSA descriptors are registered in the primary group only.
		Func<string, SshAlgorithmDescriptor> dsaResolver = FuncUtils.Apply<Func<SshAlgorithmDescriptor, SshAlgorithmDescriptor>, string, SshAlgorithmDescriptor>(
			FuncUtils.Apply<Func<string, CngKeyInfo, SshAlgorithmDescriptor>, Func<SshAlgorithmDescriptor, SshAlgorithmDescriptor>, string, SshAlgorithmDescriptor>(registerWithKeyInfo, CreateDsaDescriptor),
			addToPrimary);

		// New DH descriptors are registered in the key-exchange (tertiary) group.
		Func<string, SshAlgorithmDescriptor> dhResolver = FuncUtils.Apply<Func<SshAlgorithmDescriptor, SshAlgorithmDescriptor>, string, SshAlgorithmDescriptor>(
			FuncUtils.Apply<Func<string, CngKeyInfo, SshAlgorithmDescriptor>, Func<SshAlgorithmDescriptor, SshAlgorithmDescriptor>, string, SshAlgorithmDescriptor>(registerWithKeyInfo, CreateDhDescriptor),
			AddToTertiary);

		// The matchers are tried for RSA, then DSA, then DH. None of them covers ECDH or ECDSA
		// names, so curve names outside the seeded map get no resolver here.
		factoryResolver = new FactoryResolver<SshAlgorithmDescriptor>(new Func<string, Func<string, SshAlgorithmDescriptor>>[]
		{
			name => AlgorithmNameMatcher.IsRsa(name) ? rsaResolver : null,
			name => AlgorithmNameMatcher.IsDsa(name) ? dsaResolver : null,
			name => AlgorithmNameMatcher.IsDh(name) ? dhResolver : null
		});
	}

	private static Func<string, SshAlgorithmDescriptor> CreateNameResolver()
	{
		// Per the function's name, the map lookup is tried first, and only a null from it reaches
		// the family resolvers.
		return FuncUtils.ComposeFirstNotNullResultFunc<string, SshAlgorithmDescriptor>(
			LookupByName,
			new Func<string, SshAlgorithmDescriptor>[] { name => factoryResolver.GetFactory(name)(name) });
	}

	/// <summary>
	/// complexName is ignored here, so the size comes only from keyInfo. For example, "rsa3072"
	/// gets an RSA descriptor whose KeyInfo is built by CngKeyInfo.FromAlgorithmName("rsa3072").
	/// </summary>
	private static SshAlgorithmDescriptor CreateRsaDescriptor(string complexName, CngKeyInfo keyInfo)
		=> new SshAlgorithmDescriptor(new CngKeyDescriptor("rsa", CurveKind.None, CngAlgorithm.Rsa, AsymmetricKeyAlgorithmId.RSA), keyInfo, KeyFactoryTable.RsaKeyFactory);

	/// <summary>
	/// Uses the same CurveKind.NistB identity values as the seeded DH entries.
	/// </summary>
	private static SshAlgorithmDescriptor CreateDhDescriptor(string complexName, CngKeyInfo keyInfo)
		=> new SshAlgorithmDescriptor(new CngKeyDescriptor("dh", CurveKind.NistB, CngAlgorithm.Dh, AsymmetricKeyAlgorithmId.DiffieHellman), keyInfo, KeyFactoryTable.DhKeyFactory);

	private static SshAlgorithmDescriptor CreateDsaDescriptor(string complexName, CngKeyInfo keyInfo)
		=> new SshAlgorithmDescriptor(new CngKeyDescriptor("dsa", CurveKind.None, CngAlgorithm.Dsa, AsymmetricKeyAlgorithmId.DSA), keyInfo, KeyFactoryTable.DsaKeyFactory);

	/// <summary>
	/// A null result stops registration in RegisterDescriptor.
	/// </summary>
	private static CngKeyInfo CreateKeyInfo(string complexName) => CngKeyInfo.FromAlgorithmName(complexName);

	/// <summary>
	/// Builds key info from the name and returns null if none can be made. Otherwise it builds a
	/// descriptor, tries to store it under the name, and runs the group registration only when its
	/// own descriptor won.
	/// </summary>
	private static SshAlgorithmDescriptor RegisterDescriptor(Func<string, CngKeyInfo> keyInfoFactory, Func<string, CngKeyInfo, SshAlgorithmDescriptor> descriptorFactory, Func<SshAlgorithmDescriptor, SshAlgorithmDescriptor> register, string complexName)
	{
		CngKeyInfo keyInfo = keyInfoFactory(complexName);
		if (keyInfo == null)
			return null;

		SshAlgorithmDescriptor descriptor = descriptorFactory(complexName, keyInfo);
		// If another call stored a descriptor for this name first, that one is returned and the
		// newly built descriptor is discarded.
		SshAlgorithmDescriptor result = namesToAlgorithmMap.GetOrAdd(complexName, descriptor);
		// Registering only the winner keeps each group free of a second, unreachable descriptor
		// for the same name.
		if (ReferenceEquals(result, descriptor))
			register(descriptor);

		return result;
	}

	/// <summary>
	/// Returns its argument so it can be chained with AddToSecondary in a composed register action.
	/// </summary>
	private static SshAlgorithmDescriptor AddToPrimary(SshAlgorithmDescriptor descriptor)
	{
		PrimaryGroup.Add(descriptor);
		return descriptor;
	}

	private static SshAlgorithmDescriptor AddToSecondary(SshAlgorithmDescriptor descriptor)
	{
		SecondaryGroup.Add(descriptor);
		return descriptor;
	}

	private static SshAlgorithmDescriptor AddToTertiary(SshAlgorithmDescriptor descriptor)
	{
		TertiaryGroup.Add(descriptor);
		return descriptor;
	}

	/// <summary>
	/// TryGetValue leaves null on a miss, which lets the first-not-null chain move on to the family
	/// resolvers.
	/// </summary>
	private static SshAlgorithmDescriptor LookupByName(string complexName)
	{
		namesToAlgorithmMap.TryGetValue(complexName, out SshAlgorithmDescriptor descriptor);
		return descriptor;
	}

	/// <summary>
	/// The secondary group holds the six RSA sizes only. Every name here is seeded, so these calls
	/// return the seeded instances.
	/// </summary>
	private static void InitSecondaryGroup() => SecondaryGroup.AddRange(new SshAlgorithmDescriptor[]
	{
		FromName("rsa" + AsymmetricKeySize.KeySize512Value.SizeInBits.ToString()), FromName("rsa" + AsymmetricKeySize.KeySize1024Value.SizeInBits.ToString()),
		FromName("rsa" + AsymmetricKeySize.KeySize2048Value.SizeInBits.ToString()), FromName("rsa" + AsymmetricKeySize.KeySize4096Value.SizeInBits.ToString()),
		FromName("rsa" + AsymmetricKeySize.KeySize8192Value.SizeInBits.ToString()), FromName("rsa" + AsymmetricKeySize.KeySize16384Value.SizeInBits.ToString())
	});

	/// <summary>
	/// A descriptor with no partner yields null, because TryGetValue leaves the out value at its
	/// default.
	/// </summary>
	private static SshAlgorithmDescriptor GetOriginalDescriptor(SshAlgorithmDescriptor originalDescriptor)
	{
		if (originalDescriptor is null)
			throw new ArgumentNullException(nameof(originalDescriptor));

		keyExchangeToSignatureMap.TryGetValue(originalDescriptor, out SshAlgorithmDescriptor descriptor);
		return descriptor;
	}

	/// <summary>
	/// The primary group holds the signature descriptors: seven ECDSA curves, six RSA sizes, two
	/// DSA sizes and the curve25519 ECDSA entry.
	/// </summary>
	private static void InitPrimaryGroup() => PrimaryGroup.AddRange(new SshAlgorithmDescriptor[]
	{
		FromName("ecdsa-sha2-nistp256"), FromName("ecdsa-sha2-nistp384"), FromName("ecdsa-sha2-nistp521"),
		FromName("ecdsa-sha2-brainpoolp256r1"), FromName("ecdsa-sha2-brainpoolp384r1"), FromName("ecdsa-sha2-brainpoolp512r1"), FromName("ecdsa-sha2-secp256k1"),
		FromName("rsa" + AsymmetricKeySize.KeySize512Value.SizeInBits.ToString()), FromName("rsa" + AsymmetricKeySize.KeySize1024Value.SizeInBits.ToString()),
		FromName("rsa" + AsymmetricKeySize.KeySize2048Value.SizeInBits.ToString()), FromName("rsa" + AsymmetricKeySize.KeySize4096Value.SizeInBits.ToString()),
		FromName("rsa" + AsymmetricKeySize.KeySize8192Value.SizeInBits.ToString()), FromName("rsa" + AsymmetricKeySize.KeySize16384Value.SizeInBits.ToString()),
		FromName("dsa" + AsymmetricKeySize.KeySize512Value.SizeInBits.ToString()), FromName("dsa" + AsymmetricKeySize.KeySize1024Value.SizeInBits.ToString()),
		FromName("ecdsa-sha2-curve25519")
	});

	/// <summary>
	/// The tertiary group holds the key-exchange descriptors: eight ECDH curves and four DH sizes.
	/// </summary>
	private static void InitTertiaryGroup() => TertiaryGroup.AddRange(new SshAlgorithmDescriptor[]
	{
		FromName("ecdh-sha2-nistp256"), FromName("ecdh-sha2-nistp384"), FromName("ecdh-sha2-nistp521"),
		FromName("ecdh-sha2-brainpoolp256r1"), FromName("ecdh-sha2-brainpoolp384r1"), FromName("ecdh-sha2-brainpoolp512r1"), FromName("ecdh-sha2-secp256k1"),
		FromName("ecdh-sha2-curve25519"),
		FromName("dh" + AsymmetricKeySize.KeySize512Value.SizeInBits.ToString()), FromName("dh" + AsymmetricKeySize.KeySize1024Value.SizeInBits.ToString()),
		FromName("dh" + AsymmetricKeySize.KeySize2048Value.SizeInBits.ToString()), FromName("dh" + AsymmetricKeySize.KeySize4096Value.SizeInBits.ToString())
	});

	/// <summary>
	/// Starts with eight ECDH keys mapped to their ECDSA partners, then adds each pair reversed.
	/// The ICollection Add of ConcurrentDictionary throws on a duplicate key; it succeeds here
	/// because no ECDSA descriptor is a key yet.
	/// </summary>
	private static void InitKeyExchangeToSignatureAssociations()
	{
		var reverseMap = new ConcurrentDictionary<SshAlgorithmDescriptor, SshAlgorithmDescriptor>(
			new Dictionary<SshAlgorithmDescriptor, SshAlgorithmDescriptor>
			{
				{ FromName("ecdh-sha2-nistp256"), FromName("ecdsa-sha2-nistp256") },
				{ FromName("ecdh-sha2-nistp384"), FromName("ecdsa-sha2-nistp384") },
				{ FromName("ecdh-sha2-nistp521"), FromName("ecdsa-sha2-nistp521") },
				{ FromName("ecdh-sha2-brainpoolp256r1"), FromName("ecdsa-sha2-brainpoolp256r1") },
				{ FromName("ecdh-sha2-brainpoolp384r1"), FromName("ecdsa-sha2-brainpoolp384r1") },
				{ FromName("ecdh-sha2-brainpoolp512r1"), FromName("ecdsa-sha2-brainpoolp512r1") },
				{ FromName("ecdh-sha2-secp256k1"), FromName("ecdsa-sha2-secp256k1") },
				{ FromName("ecdh-sha2-curve25519"), FromName("ecdsa-sha2-curve25519") }
			});

		var pairs = new List<KeyValuePair<SshAlgorithmDescriptor, SshAlgorithmDescriptor>>();

		foreach (KeyValuePair<SshAlgorithmDescriptor, SshAlgorithmDescriptor> pair in reverseMap)
		{
			pairs.Add(new KeyValuePair<SshAlgorithmDescriptor, SshAlgorithmDescriptor>(pair.Value, pair.Key));
		}

		// The reversed pairs were copied into a list first, so the additions happen after the
		// enumeration has finished.
		pairs.ForEach(pair => ((ICollection<KeyValuePair<SshAlgorithmDescriptor, SshAlgorithmDescriptor>>)reverseMap).Add(pair));
		// The static field is set only once both directions are present.
		keyExchangeToSignatureMap = reverseMap;
	}

	/// <summary>
	/// Seeds every built-in name. NIST ECDH and ECDSA use NistB and NistA. The brainpool, secp256k1
	/// and curve25519 curves use BrainpoolBAlias for ECDH and BrainpoolAAlias for ECDSA, and they
	/// pass sha2bptest or curve25519test as the IsRestricted predicate.
	/// </summary>
	private static void InitRegularDescriptors()
	{
		var ecdhNistP256 = new CngKeyDescriptor("ecdh-sha2-nistp256", CurveKind.NistB, CngAlgorithm.EcdhP256, AsymmetricKeyAlgorithmId.ECDH);
		var ecdhNistP384 = new CngKeyDescriptor("ecdh-sha2-nistp384", CurveKind.NistB, CngAlgorithm.EcdhP384, AsymmetricKeyAlgorithmId.ECDH);
		var ecdhNistP521 = new CngKeyDescriptor("ecdh-sha2-nistp521", CurveKind.NistB, CngAlgorithm.EcdhP521, AsymmetricKeyAlgorithmId.ECDH);
		var ecdsaNistP256 = new CngKeyDescriptor("ecdsa-sha2-nistp256", CurveKind.NistA, CngAlgorithm.EcdsaP256, AsymmetricKeyAlgorithmId.ECDsa);
		var ecdsaNistP384 = new CngKeyDescriptor("ecdsa-sha2-nistp384", CurveKind.NistA, CngAlgorithm.EcdsaP384, AsymmetricKeyAlgorithmId.ECDsa);
		var ecdsaNistP521 = new CngKeyDescriptor("ecdsa-sha2-nistp521", CurveKind.NistA, CngAlgorithm.EcdsaP521, AsymmetricKeyAlgorithmId.ECDsa);
		var ecdhBrainpoolP256 = new CngKeyDescriptor("ecdh-sha2-brainpoolp256r1", CurveKind.BrainpoolBAlias, CngAlgorithm.EcdhBrainpoolP256, AsymmetricKeyAlgorithmId.ECDH);
		var ecdhBrainpoolP384 = new CngKeyDescriptor("ecdh-sha2-brainpoolp384r1", CurveKind.BrainpoolBAlias, CngAlgorithm.EcdhBrainpoolP384, AsymmetricKeyAlgorithmId.ECDH);
		var ecdhBrainpoolP512 = new CngKeyDescriptor("ecdh-sha2-brainpoolp512r1", CurveKind.BrainpoolBAlias, CngAlgorithm.EcdhBrainpoolP512, AsymmetricKeyAlgorithmId.ECDH);
		var ecdhCurve25519 = new CngKeyDescriptor("ecdh-sha2-curve25519", CurveKind.BrainpoolBAlias, CngAlgorithm.EcdhCurve25519, AsymmetricKeyAlgorithmId.ECDH);
		var ecdsaBrainpoolP256 = new CngKeyDescriptor("ecdsa-sha2-brainpoolp256r1", CurveKind.BrainpoolAAlias, CngAlgorithm.EcdsaBrainpoolP256, AsymmetricKeyAlgorithmId.ECDsa);
		var ecdsaBrainpoolP384 = new CngKeyDescriptor("ecdsa-sha2-brainpoolp384r1", CurveKind.BrainpoolAAlias, CngAlgorithm.EcdsaBrainpoolP384, AsymmetricKeyAlgorithmId.ECDsa);
		var ecdsaBrainpoolP512 = new CngKeyDescriptor("ecdsa-sha2-brainpoolp512r1", CurveKind.BrainpoolAAlias, CngAlgorithm.EcdsaBrainpoolP512, AsymmetricKeyAlgorithmId.ECDsa);
		var ecdhSecP256k1 = new CngKeyDescriptor("ecdh-sha2-secp256k1", CurveKind.BrainpoolBAlias, CngAlgorithm.EcdhSecP256k1, AsymmetricKeyAlgorithmId.ECDH);
		var ecdsaSecP256k1 = new CngKeyDescriptor("ecdsa-sha2-secp256k1", CurveKind.BrainpoolAAlias, CngAlgorithm.EcdsaSecP256k1, AsymmetricKeyAlgorithmId.ECDsa);
		var ecdsaCurve25519 = new CngKeyDescriptor("ecdsa-sha2-curve25519", CurveKind.BrainpoolAAlias, CngAlgorithm.EcdsaCurve25519, AsymmetricKeyAlgorithmId.ECDsa);
		// All four DH sizes share this single identity instance, so they differ only in KeyInfo.
		var dh = new CngKeyDescriptor("dh", CurveKind.NistB, CngAlgorithm.Dh, AsymmetricKeyAlgorithmId.DiffieHellman);

		// Dictionary.Add throws on a repeated key, so every name listed here and below must be
		// unique.
		var descriptors = new Dictionary<string, SshAlgorithmDescriptor>
		{
			{ "ecdh-sha2-nistp256", new SshAlgorithmDescriptor(ecdhNistP256, CngKeyInfo.FromEccKey(ecdhNistP256, AsymmetricKeySize.KeySize256Value), KeyFactoryTable.EcdhKeyFactory) },
			{ "ecdh-sha2-nistp384", new SshAlgorithmDescriptor(ecdhNistP384, CngKeyInfo.FromEccKey(ecdhNistP384, AsymmetricKeySize.KeySize384Value), KeyFactoryTable.EcdhKeyFactory) },
			{ "ecdh-sha2-nistp521", new SshAlgorithmDescriptor(ecdhNistP521, CngKeyInfo.FromEccKey(ecdhNistP521, AsymmetricKeySize.KeySize521Value), KeyFactoryTable.EcdhKeyFactory) },
			{ "ecdsa-sha2-nistp256", new SshAlgorithmDescriptor(ecdsaNistP256, CngKeyInfo.FromEccKey(ecdsaNistP256, AsymmetricKeySize.KeySize256Value), KeyFactoryTable.EcdsaKeyFactory) },
			{ "ecdsa-sha2-nistp384", new SshAlgorithmDescriptor(ecdsaNistP384, CngKeyInfo.FromEccKey(ecdsaNistP384, AsymmetricKeySize.KeySize384Value), KeyFactoryTable.EcdsaKeyFactory) },
			{ "ecdsa-sha2-nistp521", new SshAlgorithmDescriptor(ecdsaNistP521, CngKeyInfo.FromEccKey(ecdsaNistP521, AsymmetricKeySize.KeySize521Value), KeyFactoryTable.EcdsaKeyFactory) },
			{ "ecdh-sha2-brainpoolp256r1", new SshAlgorithmDescriptor(ecdhBrainpoolP256, CngKeyInfo.FromEccKey(ecdhBrainpoolP256, AsymmetricKeySize.KeySize256Value), KeyFactoryTable.EcdhKeyFactory, sha2bptest) },
			{ "ecdh-sha2-brainpoolp384r1", new SshAlgorithmDescriptor(ecdhBrainpoolP384, CngKeyInfo.FromEccKey(ecdhBrainpoolP384, AsymmetricKeySize.KeySize384Value), KeyFactoryTable.EcdhKeyFactory, sha2bptest) },
			{ "ecdh-sha2-brainpoolp512r1", new SshAlgorithmDescriptor(ecdhBrainpoolP512, CngKeyInfo.FromEccKey(ecdhBrainpoolP512, AsymmetricKeySize.KeySize512Value), KeyFactoryTable.EcdhKeyFactory, sha2bptest) },
			{ "ecdsa-sha2-brainpoolp256r1", new SshAlgorithmDescriptor(ecdsaBrainpoolP256, CngKeyInfo.FromEccKey(ecdsaBrainpoolP256, AsymmetricKeySize.KeySize256Value), KeyFactoryTable.EcdsaKeyFactory, sha2bptest) },
			{ "ecdsa-sha2-brainpoolp384r1", new SshAlgorithmDescriptor(ecdsaBrainpoolP384, CngKeyInfo.FromEccKey(ecdsaBrainpoolP384, AsymmetricKeySize.KeySize384Value), KeyFactoryTable.EcdsaKeyFactory, sha2bptest) },
			{ "ecdsa-sha2-brainpoolp512r1", new SshAlgorithmDescriptor(ecdsaBrainpoolP512, CngKeyInfo.FromEccKey(ecdsaBrainpoolP512, AsymmetricKeySize.KeySize512Value), KeyFactoryTable.EcdsaKeyFactory, sha2bptest) },
			{ "ecdh-sha2-secp256k1", new SshAlgorithmDescriptor(ecdhSecP256k1, CngKeyInfo.FromEccKey(ecdhSecP256k1, AsymmetricKeySize.KeySize256Value), KeyFactoryTable.EcdhKeyFactory, sha2bptest) },
			{ "ecdsa-sha2-secp256k1", new SshAlgorithmDescriptor(ecdsaSecP256k1, CngKeyInfo.FromEccKey(ecdsaSecP256k1, AsymmetricKeySize.KeySize256Value), KeyFactoryTable.EcdsaKeyFactory, sha2bptest) }
		};

		// Each RSA size gets its own identity object holding equal values; the map key is "rsa"
		// followed by the size in bits.
		descriptors.Add("rsa" + AsymmetricKeySize.KeySize512Value.SizeInBits.ToString(), new SshAlgorithmDescriptor(new CngKeyDescriptor("rsa", CurveKind.None, CngAlgorithm.Rsa, AsymmetricKeyAlgorithmId.RSA), CngKeyInfo.FromRsaKey(AsymmetricKeySize.KeySize512Value), KeyFactoryTable.RsaKeyFactory));
		descriptors.Add("rsa" + AsymmetricKeySize.KeySize1024Value.SizeInBits.ToString(), new SshAlgorithmDescriptor(new CngKeyDescriptor("rsa", CurveKind.None, CngAlgorithm.Rsa, AsymmetricKeyAlgorithmId.RSA), CngKeyInfo.FromRsaKey(AsymmetricKeySize.KeySize1024Value), KeyFactoryTable.RsaKeyFactory));
		descriptors.Add("rsa" + AsymmetricKeySize.KeySize2048Value.SizeInBits.ToString(), new SshAlgorithmDescriptor(new CngKeyDescriptor("rsa", CurveKind.None, CngAlgorithm.Rsa, AsymmetricKeyAlgorithmId.RSA), CngKeyInfo.FromRsaKey(AsymmetricKeySize.KeySize2048Value), KeyFactoryTable.RsaKeyFactory));
		descriptors.Add("rsa" + AsymmetricKeySize.KeySize4096Value.SizeInBits.ToString(), new SshAlgorithmDescriptor(new CngKeyDescriptor("rsa", CurveKind.None, CngAlgorithm.Rsa, AsymmetricKeyAlgorithmId.RSA), CngKeyInfo.FromRsaKey(AsymmetricKeySize.KeySize4096Value), KeyFactoryTable.RsaKeyFactory));
		descriptors.Add("rsa" + AsymmetricKeySize.KeySize8192Value.SizeInBits.ToString(), new SshAlgorithmDescriptor(new CngKeyDescriptor("rsa", CurveKind.None, CngAlgorithm.Rsa, AsymmetricKeyAlgorithmId.RSA), CngKeyInfo.FromRsaKey(AsymmetricKeySize.KeySize8192Value), KeyFactoryTable.RsaKeyFactory));
		descriptors.Add("rsa" + AsymmetricKeySize.KeySize16384Value.SizeInBits.ToString(), new SshAlgorithmDescriptor(new CngKeyDescriptor("rsa", CurveKind.None, CngAlgorithm.Rsa, AsymmetricKeyAlgorithmId.RSA), CngKeyInfo.FromRsaKey(AsymmetricKeySize.KeySize16384Value), KeyFactoryTable.RsaKeyFactory));
		descriptors.Add("dsa" + AsymmetricKeySize.KeySize512Value.SizeInBits.ToString(), new SshAlgorithmDescriptor(new CngKeyDescriptor("dsa", CurveKind.None, CngAlgorithm.Dsa, AsymmetricKeyAlgorithmId.DSA), CngKeyInfo.FromDsaKey(AsymmetricKeySize.KeySize512Value), KeyFactoryTable.DsaKeyFactory));
		descriptors.Add("dsa" + AsymmetricKeySize.KeySize1024Value.SizeInBits.ToString(), new SshAlgorithmDescriptor(new CngKeyDescriptor("dsa", CurveKind.None, CngAlgorithm.Dsa, AsymmetricKeyAlgorithmId.DSA), CngKeyInfo.FromDsaKey(AsymmetricKeySize.KeySize1024Value), KeyFactoryTable.DsaKeyFactory));
		// Curve25519 entries use the 255-bit size and the curve25519test predicate.
		descriptors.Add("ecdsa-sha2-curve25519", new SshAlgorithmDescriptor(ecdsaCurve25519, CngKeyInfo.FromEccKey(ecdsaCurve25519, AsymmetricKeySize.KeySize255Value), KeyFactoryTable.EcdsaKeyFactory, curve25519test));
		descriptors.Add("ecdh-sha2-curve25519", new SshAlgorithmDescriptor(ecdhCurve25519, CngKeyInfo.FromEccKey(ecdhCurve25519, AsymmetricKeySize.KeySize255Value), KeyFactoryTable.EcdhKeyFactory, curve25519test));
		descriptors.Add("dh" + AsymmetricKeySize.KeySize512Value.SizeInBits.ToString(), new SshAlgorithmDescriptor(dh, CngKeyInfo.FromDhKey(dh, AsymmetricKeySize.KeySize512Value), KeyFactoryTable.DhKeyFactory));
		descriptors.Add("dh" + AsymmetricKeySize.KeySize1024Value.SizeInBits.ToString(), new SshAlgorithmDescriptor(dh, CngKeyInfo.FromDhKey(dh, AsymmetricKeySize.KeySize1024Value), KeyFactoryTable.DhKeyFactory));
		descriptors.Add("dh" + AsymmetricKeySize.KeySize2048Value.SizeInBits.ToString(), new SshAlgorithmDescriptor(dh, CngKeyInfo.FromDhKey(dh, AsymmetricKeySize.KeySize2048Value), KeyFactoryTable.DhKeyFactory));
		descriptors.Add("dh" + AsymmetricKeySize.KeySize4096Value.SizeInBits.ToString(), new SshAlgorithmDescriptor(dh, CngKeyInfo.FromDhKey(dh, AsymmetricKeySize.KeySize4096Value), KeyFactoryTable.DhKeyFactory));

		// The map is published only after all entries are collected.
		namesToAlgorithmMap = new ConcurrentDictionary<string, SshAlgorithmDescriptor>(descriptors);
	}

	/// <summary>
	/// Always false in FIPS mode; otherwise it follows the CNG brainpool ECDSA probe.
	/// </summary>
	private static bool sha2bptest() => !ConfigWarnings.FipsMode && CngFeatureProbe.IsEcdsaBrainpoolAvailable();

	/// <summary>
	/// Gives the same answer as sha2bptest, so both curve25519 entries follow the brainpool probe.
	/// </summary>
	private static bool curve25519test() => sha2bptest();

	/// <summary>
	/// Called once per instance through the memoized delegate set in the constructor.
	/// </summary>
	private bool IsInPrimaryGroup() => PrimaryGroup.Contains(this);

	private bool IsInTertiaryGroup() => TertiaryGroup.Contains(this);

	private bool IsInSecondaryGroup() => SecondaryGroup.Contains(this);
}
