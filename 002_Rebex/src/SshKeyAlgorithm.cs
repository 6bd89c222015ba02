/*
 * Maintains a process-wide catalog of SSH key algorithms (ECDH, ECDSA, RSA, DSA and
 * Diffie-Hellman) looked up by name and backed by BCrypt. When BCrypt is available, the static
 * constructor first builds name-matched factories and then fills a concurrent registry with fixed
 * entries, a two-way ECDH/ECDSA pairing map and per-kind membership lists. GetByName goes through
 * a memoized resolver that tries the registry first and otherwise builds, registers and lists a
 * new instance from a factory picked by AlgorithmNameMatcher. Each instance carries its
 * descriptors, a key factory used by CreateKey, and cached checks for list membership and
 * availability.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Rebex.Security.Cryptography;
using Rebex.Utils;
using Rebex.Utils.Functional;

internal partial class SshKeyAlgorithm
{
    #region Types

    /// <summary>
    /// Keys of algorithmsByKind; each kind selects one shared membership list.
    /// </summary>
    private enum CacheKind
    {
        None = 0,
        Ecdsa = 1,
        Rsa = 2,
        Ecdh = 3
    }

    #endregion

    #region Fields

    /// <summary>
    /// Name-to-algorithm table, created by InitializeAlgorithms and extended at run time by
    /// RegisterAlgorithm through GetOrAdd, so each name maps to one shared instance.
    /// </summary>
    private static ConcurrentDictionary<string, SshKeyAlgorithm> registry;

    /// <summary>
    /// Holds each ECDH/ECDSA pair in both directions, so GetCompatible works from either side of a
    /// pair.
    /// </summary>
    private static ConcurrentDictionary<SshKeyAlgorithm, SshKeyAlgorithm> compatibilityMap;

    /// <summary>
    /// Replaced on each InitializeRegistry call, which also gives the Ecdh, Ecdsa and Rsa lists a
    /// fresh start.
    /// </summary>
    private static ConcurrentDictionary<CacheKind, ThreadSafeList<SshKeyAlgorithm>> algorithmsByKind;

    /// <summary>
    /// The memoized lookup behind GetByName; it is set before the registry exists, which works
    /// because the registry is only read when the resolver is called.
    /// </summary>
    private static Func<string, SshKeyAlgorithm> resolver;

    /// <summary>
    /// Maps a name to the factory for its algorithm family; it is used only as the resolver's
    /// fallback when a name is not yet registered.
    /// </summary>
    private static FactoryResolver<SshKeyAlgorithm> factoryResolver;

    /// <summary>
    /// Invoked by CreateKey with this instance to produce a key object.
    /// </summary>
    private readonly Func<SshKeyAlgorithm, AlgorithmKeyBase> keyFactory;

    /// <summary>
    /// These three flags are memoized, so the list lookup behind each one runs once and its result
    /// is reused on later reads.
    /// </summary>
    private readonly Func<bool> isEcdhCompatible;

    private readonly Func<bool> isEcdsaCompatible;

    private readonly Func<bool> isRsaCompatible;

    /// <summary>
    /// Per-algorithm availability check; IsEnabled also requires BCrypt to be available.
    /// </summary>
    private readonly Func<bool> enabledCheck;

    #endregion

    #region Kernel

    /// <summary>
    /// The order matters: factories must exist before the registry is built, because the resolver
    /// created in InitializeRegistry falls back to factoryResolver.
    /// </summary>
    static SshKeyAlgorithm()
    {
        // Without BCrypt no tables are built, and GetByName and GetByBCryptTraits return null
        // before they would touch them.
        if (!AlgorithmFeatures.IsBCryptAvailable)
            return;

        InitializeFactories();
        InitializeRegistry();
    }

    /// <summary>
    /// isEnabled, unlike the other arguments, is not null-checked; it is stored as given and called
    /// by IsEnabled.
    /// </summary>
    public SshKeyAlgorithm(AsymmetricKeyDescriptor complexName, KeyBlobDescriptor keyInfo,
        Func<SshKeyAlgorithm, AlgorithmKeyBase> algFactory, Func<bool> isEnabled)
    {
        if (complexName == null)
            throw new ArgumentNullException(nameof(complexName));
        if (keyInfo == null)
            throw new ArgumentNullException(nameof(keyInfo));
        if (algFactory == null)
            throw new ArgumentNullException(nameof(algFactory));

        ComplexName = complexName;
        KeyData = keyInfo;
        keyFactory = algFactory;
        // Each flag wraps a lookup in the matching static list, and the lookup is evaluated lazily
        // on first read, not at construction.
        isEcdsaCompatible = FuncUtils.Memoize<bool>(IsInEcdsaList);
        isEcdhCompatible = FuncUtils.Memoize<bool>(IsInEcdhList);
        isRsaCompatible = FuncUtils.Memoize<bool>(IsInRsaList);
        enabledCheck = isEnabled;
    }

    /// <summary>
    /// Rebuilds every table. Steps after InitializeAlgorithms call GetByName, so the registry must
    /// be filled first, and the memoized resolver caches every name those steps look up.
    /// </summary>
    public static void InitializeRegistry()
    {
        // The kind lists are created lazily by the Ecdh, Ecdsa and Rsa properties on first access
        // after this reset.
        algorithmsByKind = new ConcurrentDictionary<CacheKind, ThreadSafeList<SshKeyAlgorithm>>();
        resolver = CreateResolver();
        // Memoizing the resolver means repeated lookups of a name reuse the first result instead
        // of searching again.
        resolver = FuncUtils.Memoize<SshKeyAlgorithm, string>(resolver);
        InitializeAlgorithms();
        // Must follow InitializeAlgorithms because every pair is looked up by name in the
        // registry.
        InitializeCompatibilityMap();
        InitializeEcdhList();
        InitializeEcdsaList();
        InitializeRsaList();
    }

    /// <summary>
    /// Builds three single-argument factories by partially applying RegisterAlgorithm: first the
    /// key-blob builder, then the family constructor, then the list-registration callback, leaving
    /// only the name.
    /// </summary>
    private static void InitializeFactories()
    {
        Func<Func<string, KeyBlobDescriptor>, Func<string, KeyBlobDescriptor, SshKeyAlgorithm>,
            Func<SshKeyAlgorithm, SshKeyAlgorithm>, string, SshKeyAlgorithm> register = RegisterAlgorithm;
        Func<SshKeyAlgorithm, SshKeyAlgorithm> addToEcdsa = AddToEcdsa;

        // Fixes CreateKeyBlob as RegisterAlgorithm's first argument, leaving the constructor,
        // callback and name to be supplied.
        var registerWithKeyBlob =
            FuncUtils.Apply<Func<string, KeyBlobDescriptor>, Func<string, KeyBlobDescriptor, SshKeyAlgorithm>,
                Func<SshKeyAlgorithm, SshKeyAlgorithm>, string, SshKeyAlgorithm>(register, CreateKeyBlob);

        // RSA instances created on demand go into both the ECDSA and the RSA lists, via AddToEcdsa
        // composed with AddToRsa.
        Func<string, SshKeyAlgorithm> rsaFactory =
            FuncUtils.Apply<Func<SshKeyAlgorithm, SshKeyAlgorithm>, string, SshKeyAlgorithm>(
                FuncUtils.Apply<Func<string, KeyBlobDescriptor, SshKeyAlgorithm>, Func<SshKeyAlgorithm, SshKeyAlgorithm>,
                    string, SshKeyAlgorithm>(registerWithKeyBlob, CreateRsaAlgorithm),
                FuncUtils.Compose<SshKeyAlgorithm, SshKeyAlgorithm, SshKeyAlgorithm>(addToEcdsa, AddToRsa));

        // DSA instances created on demand are added to the ECDSA list only.
        Func<string, SshKeyAlgorithm> dsaFactory =
            FuncUtils.Apply<Func<SshKeyAlgorithm, SshKeyAlgorithm>, string, SshKeyAlgorithm>(
                FuncUtils.Apply<Func<string, KeyBlobDescriptor, SshKeyAlgorithm>, Func<SshKeyAlgorithm, SshKeyAlgorithm>,
                    string, SshKeyAlgorithm>(registerWithKeyBlob, CreateDsaAlgorithm),
                addToEcdsa);

        // Diffie-Hellman instances created on demand are added to the ECDH list.
        Func<string, SshKeyAlgorithm> dhFactory =
            FuncUtils.Apply<Func<SshKeyAlgorithm, SshKeyAlgorithm>, string, SshKeyAlgorithm>(
                FuncUtils.Apply<Func<string, KeyBlobDescriptor, SshKeyAlgorithm>, Func<SshKeyAlgorithm, SshKeyAlgorithm>,
                    string, SshKeyAlgorithm>(registerWithKeyBlob, CreateDhAlgorithm),
                AddToEcdh);

        // Each matcher returns its family's factory when the name matches and null otherwise, so a
        // name is routed by the RSA, DSA and DH tests.
        factoryResolver = new FactoryResolver<SshKeyAlgorithm>(new Func<string, Func<string, SshKeyAlgorithm>>[]
        {
            name => AlgorithmNameMatcher.IsRsa(name) ? rsaFactory : null,
            name => AlgorithmNameMatcher.IsDsa(name) ? dsaFactory : null,
            name => AlgorithmNameMatcher.IsDh(name) ? dhFactory : null
        });
    }

    /// <summary>
    /// The result tries findRegistered first and uses the fallbacks only when that gives null.
    /// </summary>
    private static Func<string, SshKeyAlgorithm> CreateResolver()
    {
        Func<string, SshKeyAlgorithm> findRegistered = FindRegistered;

        // The fallback asks factoryResolver for the factory that fits the name and calls it with
        // that same name, which registers the new algorithm.
        Func<string, SshKeyAlgorithm>[] fallbacks =
        {
            name => factoryResolver.Resolve(name)(name)
        };

        return FuncUtils.ComposeFirstNotNullResultFunc<string, SshKeyAlgorithm>(findRegistered, fallbacks);
    }

    /// <summary>
    /// The name argument is not used here; the size-specific part comes from keyData, while the
    /// descriptor is the shared "rsa" one.
    /// </summary>
    private static SshKeyAlgorithm CreateRsaAlgorithm(string name, KeyBlobDescriptor keyData) =>
        new SshKeyAlgorithm(
            new AsymmetricKeyDescriptor("rsa", AsnTagValue.Unknown, BCryptAlgorithmName.Rsa, AsymmetricKeyAlgorithmId.RSA),
            keyData, KeyInfoFactories.ShortKeyInfoFactory);

    private static SshKeyAlgorithm CreateDhAlgorithm(string name, KeyBlobDescriptor keyData) =>
        new SshKeyAlgorithm(
            new AsymmetricKeyDescriptor("dh", AsnTagValue.Tag2, BCryptAlgorithmName.Dh, AsymmetricKeyAlgorithmId.DiffieHellman),
            keyData, KeyInfoFactories.ExtendedKeyInfoFactory);

    private static SshKeyAlgorithm CreateDsaAlgorithm(string name, KeyBlobDescriptor keyData) =>
        new SshKeyAlgorithm(
            new AsymmetricKeyDescriptor("dsa", AsnTagValue.Unknown, BCryptAlgorithmName.Dsa, AsymmetricKeyAlgorithmId.DSA),
            keyData, KeyInfoFactories.SubjectKeyInfoFactory);

    /// <summary>
    /// Its result decides whether RegisterAlgorithm can build anything; a null blob makes
    /// registration give up for that name.
    /// </summary>
    private static KeyBlobDescriptor CreateKeyBlob(string name) => KeyBlobDescriptor.FromAlgorithmName(name);

    /// <summary>
    /// Shared tail of every on-demand factory: build the key blob, construct the algorithm, store
    /// it under its name, and on first storage report it to onRegistered.
    /// </summary>
    private static SshKeyAlgorithm RegisterAlgorithm(Func<string, KeyBlobDescriptor> keyBlobFactory,
        Func<string, KeyBlobDescriptor, SshKeyAlgorithm> algorithmFactory,
        Func<SshKeyAlgorithm, SshKeyAlgorithm> onRegistered, string name)
    {
        var keyData = keyBlobFactory(name);
        // A name the blob factory cannot describe yields null, so the resolver returns null and
        // nothing is registered.
        if (keyData == null)
            return null;

        var algorithm = algorithmFactory(name, keyData);
        // GetOrAdd keeps any instance already stored under the name, so two racing callers end up
        // with the same object.
        var registered = registry.GetOrAdd(name, algorithm);
        // Only the instance that actually went into the registry is added to the kind lists; the
        // losing one is discarded, so lists get no duplicate from a race.
        if (ReferenceEquals(registered, algorithm))
            onRegistered(algorithm);

        // Returns the stored instance, not necessarily the one built here, so callers always share
        // the registry's object.
        return registered;
    }

    /// <summary>
    /// These three helpers return their argument so they fit the Func&lt;SshKeyAlgorithm,
    /// SshKeyAlgorithm&gt; callback shape and can be composed.
    /// </summary>
    private static SshKeyAlgorithm AddToEcdsa(SshKeyAlgorithm algorithm)
    {
        EcdsaAlgorithms.Add(algorithm);
        return algorithm;
    }

    private static SshKeyAlgorithm AddToRsa(SshKeyAlgorithm algorithm)
    {
        RsaAlgorithms.Add(algorithm);
        return algorithm;
    }

    private static SshKeyAlgorithm AddToEcdh(SshKeyAlgorithm algorithm)
    {
        EcdhAlgorithms.Add(algorithm);
        return algorithm;
    }

    /// <summary>
    /// Returns null for an unknown name, which makes the resolver move on to the factory fallback.
    /// </summary>
    private static SshKeyAlgorithm FindRegistered(string name)
    {
        SshKeyAlgorithm algorithm;
        registry.TryGetValue(name, out algorithm);
        return algorithm;
    }

    /// <summary>
    /// The fixed RSA entries from InitializeAlgorithms are not passed through AddToRsa, so they are
    /// listed here by name; for example, a size whose SizeInBits is 2048 is looked up as "rsa2048".
    /// </summary>
    private static void InitializeRsaList() => RsaAlgorithms.AddRange(new[]
    {
        GetByName("rsa" + AsymmetricKeySize.KeySize512.SizeInBits.ToString()),
        GetByName("rsa" + AsymmetricKeySize.KeySize1024.SizeInBits.ToString()),
        GetByName("rsa" + AsymmetricKeySize.KeySize2048.SizeInBits.ToString()),
        GetByName("rsa" + AsymmetricKeySize.KeySize4096.SizeInBits.ToString()),
        GetByName("rsa" + AsymmetricKeySize.KeySize8192.SizeInBits.ToString()),
        GetByName("rsa" + AsymmetricKeySize.KeySize16384.SizeInBits.ToString())
    });

    /// <summary>Gets the algorithm paired with the specified one.</summary>
    /// <param name="originalDescriptor">Original algorithm.</param>
    /// <returns>The paired algorithm, or <c>null</c> if there is none.</returns>
    private static SshKeyAlgorithm GetCompatibleAlgorithm(SshKeyAlgorithm originalDescriptor)
    {
        if (originalDescriptor == null)
            throw new ArgumentNullException(nameof(originalDescriptor));

        SshKeyAlgorithm compatible;
        // A missing entry leaves compatible null, which is the result for RSA, DSA and
        // Diffie-Hellman algorithms.
        compatibilityMap.TryGetValue(originalDescriptor, out compatible);
        return compatible;
    }

    /// <summary>
    /// Lists what IsEcdsaCompatible accepts: the ECDSA curves plus the fixed RSA and DSA entries,
    /// matching the RSA and DSA factories that also add to this list.
    /// </summary>
    private static void InitializeEcdsaList() => EcdsaAlgorithms.AddRange(new[]
    {
        GetByName("ecdsa-sha2-nistp256"),
        GetByName("ecdsa-sha2-nistp384"),
        GetByName("ecdsa-sha2-nistp521"),
        GetByName("ecdsa-sha2-brainpoolp256r1"),
        GetByName("ecdsa-sha2-brainpoolp384r1"),
        GetByName("ecdsa-sha2-brainpoolp512r1"),
        GetByName(WriterId.Ecdsa_sha2_secp256k1.Name()),
        GetByName("rsa" + AsymmetricKeySize.KeySize512.SizeInBits.ToString()),
        GetByName("rsa" + AsymmetricKeySize.KeySize1024.SizeInBits.ToString()),
        GetByName("rsa" + AsymmetricKeySize.KeySize2048.SizeInBits.ToString()),
        GetByName("rsa" + AsymmetricKeySize.KeySize4096.SizeInBits.ToString()),
        GetByName("rsa" + AsymmetricKeySize.KeySize8192.SizeInBits.ToString()),
        GetByName("rsa" + AsymmetricKeySize.KeySize16384.SizeInBits.ToString()),
        GetByName("dsa" + AsymmetricKeySize.KeySize512.SizeInBits.ToString()),
        GetByName("dsa" + AsymmetricKeySize.KeySize1024.SizeInBits.ToString()),
        GetByName("ecdsa-sha2-curve25519")
    });

    /// <summary>
    /// Lists what IsEcdhCompatible accepts: the ECDH curves plus the fixed Diffie-Hellman sizes.
    /// </summary>
    private static void InitializeEcdhList() => EcdhAlgorithms.AddRange(new[]
    {
        GetByName("ecdh-sha2-nistp256"),
        GetByName("ecdh-sha2-nistp384"),
        GetByName("ecdh-sha2-nistp521"),
        GetByName("ecdh-sha2-brainpoolp256r1"),
        GetByName("ecdh-sha2-brainpoolp384r1"),
        GetByName("ecdh-sha2-brainpoolp512r1"),
        GetByName(WriterId.Ecdh_sha2_secp256k1.Name()),
        GetByName("ecdh-sha2-curve25519"),
        GetByName("dh" + AsymmetricKeySize.KeySize512.SizeInBits.ToString()),
        GetByName("dh" + AsymmetricKeySize.KeySize1024.SizeInBits.ToString()),
        GetByName("dh" + AsymmetricKeySize.KeySize2048.SizeInBits.ToString()),
        GetByName("dh" + AsymmetricKeySize.KeySize4096.SizeInBits.ToString())
    });

    /// <summary>
    /// Builds the ECDH-to-ECDSA pairs first, then adds every pair reversed into the same
    /// dictionary, so for example GetByName("ecdsa-sha2-nistp256") maps back to the nistp256 ECDH
    /// algorithm.
    /// </summary>
    private static void InitializeCompatibilityMap()
    {
        // The pairs are keyed by the algorithm objects that GetByName returns, so a lookup needs
        // the same registered instance.
        var map = new ConcurrentDictionary<SshKeyAlgorithm, SshKeyAlgorithm>(
            new Dictionary<SshKeyAlgorithm, SshKeyAlgorithm>
            {
                { GetByName("ecdh-sha2-nistp256"), GetByName("ecdsa-sha2-nistp256") },
                { GetByName("ecdh-sha2-nistp384"), GetByName("ecdsa-sha2-nistp384") },
                { GetByName("ecdh-sha2-nistp521"), GetByName("ecdsa-sha2-nistp521") },
                { GetByName("ecdh-sha2-brainpoolp256r1"), GetByName("ecdsa-sha2-brainpoolp256r1") },
                { GetByName("ecdh-sha2-brainpoolp384r1"), GetByName("ecdsa-sha2-brainpoolp384r1") },
                { GetByName("ecdh-sha2-brainpoolp512r1"), GetByName("ecdsa-sha2-brainpoolp512r1") },
                { GetByName(WriterId.Ecdh_sha2_secp256k1.Name()), GetByName(WriterId.Ecdsa_sha2_secp256k1.Name()) },
                { GetByName("ecdh-sha2-curve25519"), GetByName("ecdsa-sha2-curve25519") }
            });

        // The reversed pairs are collected first and added after the enumeration ends, so the
        // dictionary is not changed during the loop.
        var reversed = new List<KeyValuePair<SshKeyAlgorithm, SshKeyAlgorithm>>();
        foreach (var pair in map)
            reversed.Add(new KeyValuePair<SshKeyAlgorithm, SshKeyAlgorithm>(pair.Value, pair.Key));

        // ICollection.Add throws on an existing key, so a value that is also a key would stop
        // initialization; the ECDH keys and ECDSA values are distinct.
        reversed.ForEach(pair => ((ICollection<KeyValuePair<SshKeyAlgorithm, SshKeyAlgorithm>>)map).Add(pair));
        // Published only when complete, so GetCompatible never sees a half-filled map.
        compatibilityMap = map;
    }

    /// <summary>
    /// Creates every fixed registry entry; each key is the lookup name, and the descriptor gives
    /// the BCrypt algorithm, algorithm id and tag.
    /// </summary>
    private static void InitializeAlgorithms()
    {
        // ECDH descriptors use Tag2 (NIST) or Tag8 (Brainpool, secp256k1, Curve25519), and ECDSA
        // descriptors use Tag1 or Tag7; one "dh" descriptor serves every Diffie-Hellman size.
        AsymmetricKeyDescriptor
            ecdhNistP256 = new AsymmetricKeyDescriptor("ecdh-sha2-nistp256", AsnTagValue.Tag2, BCryptAlgorithmName.EcdhP256, AsymmetricKeyAlgorithmId.ECDH),
            ecdhNistP384 = new AsymmetricKeyDescriptor("ecdh-sha2-nistp384", AsnTagValue.Tag2, BCryptAlgorithmName.EcdhP384, AsymmetricKeyAlgorithmId.ECDH),
            ecdhNistP521 = new AsymmetricKeyDescriptor("ecdh-sha2-nistp521", AsnTagValue.Tag2, BCryptAlgorithmName.EcdhP521, AsymmetricKeyAlgorithmId.ECDH),
            ecdsaNistP256 = new AsymmetricKeyDescriptor("ecdsa-sha2-nistp256", AsnTagValue.Tag1, BCryptAlgorithmName.EcdsaP256, AsymmetricKeyAlgorithmId.ECDsa),
            ecdsaNistP384 = new AsymmetricKeyDescriptor("ecdsa-sha2-nistp384", AsnTagValue.Tag1, BCryptAlgorithmName.EcdsaP384, AsymmetricKeyAlgorithmId.ECDsa),
            ecdsaNistP521 = new AsymmetricKeyDescriptor("ecdsa-sha2-nistp521", AsnTagValue.Tag1, BCryptAlgorithmName.EcdsaP521, AsymmetricKeyAlgorithmId.ECDsa),
            ecdhBrainpoolP256 = new AsymmetricKeyDescriptor("ecdh-sha2-brainpoolp256r1", AsnTagValue.Tag8, BCryptAlgorithmName.EcdhBrainpoolP256r1, AsymmetricKeyAlgorithmId.ECDH),
            ecdhBrainpoolP384 = new AsymmetricKeyDescriptor("ecdh-sha2-brainpoolp384r1", AsnTagValue.Tag8, BCryptAlgorithmName.EcdhBrainpoolP384r1, AsymmetricKeyAlgorithmId.ECDH),
            ecdhBrainpoolP512 = new AsymmetricKeyDescriptor("ecdh-sha2-brainpoolp512r1", AsnTagValue.Tag8, BCryptAlgorithmName.EcdhBrainpoolP512r1, AsymmetricKeyAlgorithmId.ECDH),
            ecdhCurve25519 = new AsymmetricKeyDescriptor("ecdh-sha2-curve25519", AsnTagValue.Tag8, BCryptAlgorithmName.EcdhCurve25519, AsymmetricKeyAlgorithmId.ECDH),
            ecdsaBrainpoolP256 = new AsymmetricKeyDescriptor("ecdsa-sha2-brainpoolp256r1", AsnTagValue.Tag7, BCryptAlgorithmName.EcdsaBrainpoolP256r1, AsymmetricKeyAlgorithmId.ECDsa),
            ecdsaBrainpoolP384 = new AsymmetricKeyDescriptor("ecdsa-sha2-brainpoolp384r1", AsnTagValue.Tag7, BCryptAlgorithmName.EcdsaBrainpoolP384r1, AsymmetricKeyAlgorithmId.ECDsa),
            ecdsaBrainpoolP512 = new AsymmetricKeyDescriptor("ecdsa-sha2-brainpoolp512r1", AsnTagValue.Tag7, BCryptAlgorithmName.EcdsaBrainpoolP512r1, AsymmetricKeyAlgorithmId.ECDsa),
            ecdhSecP256k1 = new AsymmetricKeyDescriptor("ecdh-sha2-secp256k1", AsnTagValue.Tag8, BCryptAlgorithmName.EcdhSecP256k1, AsymmetricKeyAlgorithmId.ECDH),
            ecdsaSecP256k1 = new AsymmetricKeyDescriptor("ecdsa-sha2-secp256k1", AsnTagValue.Tag7, BCryptAlgorithmName.EcdsaSecP256k1, AsymmetricKeyAlgorithmId.ECDsa),
            ecdsaCurve25519 = new AsymmetricKeyDescriptor("ecdsa-sha2-curve25519", AsnTagValue.Tag7, BCryptAlgorithmName.EcdsaCurve25519, AsymmetricKeyAlgorithmId.ECDsa),
            dh = new AsymmetricKeyDescriptor("dh", AsnTagValue.Tag2, BCryptAlgorithmName.Dh, AsymmetricKeyAlgorithmId.DiffieHellman);

        // The collection initializer throws on a repeated key, so adding a name twice makes type
        // initialization fail.
        var algorithms = new Dictionary<string, SshKeyAlgorithm>
        {
            // NIST
            {
                "ecdh-sha2-nistp256",
                new SshKeyAlgorithm(ecdhNistP256, KeyBlobDescriptor.CreateEcc(ecdhNistP256, AsymmetricKeySize.KeySize256), KeyInfoFactories.BlobKeyInfoFactory)
            },
            {
                "ecdh-sha2-nistp384",
                new SshKeyAlgorithm(ecdhNistP384, KeyBlobDescriptor.CreateEcc(ecdhNistP384, AsymmetricKeySize.KeySize384), KeyInfoFactories.BlobKeyInfoFactory)
            },
            {
                "ecdh-sha2-nistp521",
                new SshKeyAlgorithm(ecdhNistP521, KeyBlobDescriptor.CreateEcc(ecdhNistP521, AsymmetricKeySize.KeySize521), KeyInfoFactories.BlobKeyInfoFactory)
            },
            {
                "ecdsa-sha2-nistp256",
                new SshKeyAlgorithm(ecdsaNistP256, KeyBlobDescriptor.CreateEcc(ecdsaNistP256, AsymmetricKeySize.KeySize256), KeyInfoFactories.NamedKeyInfoFactory)
            },
            {
                "ecdsa-sha2-nistp384",
                new SshKeyAlgorithm(ecdsaNistP384, KeyBlobDescriptor.CreateEcc(ecdsaNistP384, AsymmetricKeySize.KeySize384), KeyInfoFactories.NamedKeyInfoFactory)
            },
            {
                "ecdsa-sha2-nistp521",
                new SshKeyAlgorithm(ecdsaNistP521, KeyBlobDescriptor.CreateEcc(ecdsaNistP521, AsymmetricKeySize.KeySize521), KeyInfoFactories.NamedKeyInfoFactory)
            },

            // Brainpool
            {
                "ecdh-sha2-brainpoolp256r1",
                new SshKeyAlgorithm(ecdhBrainpoolP256, KeyBlobDescriptor.CreateEcc(ecdhBrainpoolP256, AsymmetricKeySize.KeySize256), KeyInfoFactories.BlobKeyInfoFactory, IsBrainpoolAvailable)
            },
            {
                "ecdh-sha2-brainpoolp384r1",
                new SshKeyAlgorithm(ecdhBrainpoolP384, KeyBlobDescriptor.CreateEcc(ecdhBrainpoolP384, AsymmetricKeySize.KeySize384), KeyInfoFactories.BlobKeyInfoFactory, IsBrainpoolAvailable)
            },
            {
                "ecdh-sha2-brainpoolp512r1",
                new SshKeyAlgorithm(ecdhBrainpoolP512, KeyBlobDescriptor.CreateEcc(ecdhBrainpoolP512, AsymmetricKeySize.KeySize512), KeyInfoFactories.BlobKeyInfoFactory, IsBrainpoolAvailable)
            },
            {
                "ecdsa-sha2-brainpoolp256r1",
                new SshKeyAlgorithm(ecdsaBrainpoolP256, KeyBlobDescriptor.CreateEcc(ecdsaBrainpoolP256, AsymmetricKeySize.KeySize256), KeyInfoFactories.NamedKeyInfoFactory, IsBrainpoolAvailable)
            },
            {
                "ecdsa-sha2-brainpoolp384r1",
                new SshKeyAlgorithm(ecdsaBrainpoolP384, KeyBlobDescriptor.CreateEcc(ecdsaBrainpoolP384, AsymmetricKeySize.KeySize384), KeyInfoFactories.NamedKeyInfoFactory, IsBrainpoolAvailable)
            },
            {
                "ecdsa-sha2-brainpoolp512r1",
                new SshKeyAlgorithm(ecdsaBrainpoolP512, KeyBlobDescriptor.CreateEcc(ecdsaBrainpoolP512, AsymmetricKeySize.KeySize512), KeyInfoFactories.NamedKeyInfoFactory, IsBrainpoolAvailable)
            },

            // secp256k1
            {
                "ecdh-sha2-secp256k1",
                new SshKeyAlgorithm(ecdhSecP256k1, KeyBlobDescriptor.CreateEcc(ecdhSecP256k1, AsymmetricKeySize.KeySize256), KeyInfoFactories.BlobKeyInfoFactory, IsBrainpoolAvailable)
            },
            {
                "ecdsa-sha2-secp256k1",
                new SshKeyAlgorithm(ecdsaSecP256k1, KeyBlobDescriptor.CreateEcc(ecdsaSecP256k1, AsymmetricKeySize.KeySize256), KeyInfoFactories.NamedKeyInfoFactory, IsBrainpoolAvailable)
            },

            // RSA
            {
                "rsa" + AsymmetricKeySize.KeySize512.SizeInBits.ToString(),
                new SshKeyAlgorithm(new AsymmetricKeyDescriptor("rsa", AsnTagValue.Unknown, BCryptAlgorithmName.Rsa, AsymmetricKeyAlgorithmId.RSA), KeyBlobDescriptor.CreateRsa(AsymmetricKeySize.KeySize512), KeyInfoFactories.ShortKeyInfoFactory)
            },
            {
                "rsa" + AsymmetricKeySize.KeySize1024.SizeInBits.ToString(),
                new SshKeyAlgorithm(new AsymmetricKeyDescriptor("rsa", AsnTagValue.Unknown, BCryptAlgorithmName.Rsa, AsymmetricKeyAlgorithmId.RSA), KeyBlobDescriptor.CreateRsa(AsymmetricKeySize.KeySize1024), KeyInfoFactories.ShortKeyInfoFactory)
            },
            {
                "rsa" + AsymmetricKeySize.KeySize2048.SizeInBits.ToString(),
                new SshKeyAlgorithm(new AsymmetricKeyDescriptor("rsa", AsnTagValue.Unknown, BCryptAlgorithmName.Rsa, AsymmetricKeyAlgorithmId.RSA), KeyBlobDescriptor.CreateRsa(AsymmetricKeySize.KeySize2048), KeyInfoFactories.ShortKeyInfoFactory)
            },
            {
                "rsa" + AsymmetricKeySize.KeySize4096.SizeInBits.ToString(),
                new SshKeyAlgorithm(new AsymmetricKeyDescriptor("rsa", AsnTagValue.Unknown, BCryptAlgorithmName.Rsa, AsymmetricKeyAlgorithmId.RSA), KeyBlobDescriptor.CreateRsa(AsymmetricKeySize.KeySize4096), KeyInfoFactories.ShortKeyInfoFactory)
            },
            {
                "rsa" + AsymmetricKeySize.KeySize8192.SizeInBits.ToString(),
                new SshKeyAlgorithm(new AsymmetricKeyDescriptor("rsa", AsnTagValue.Unknown, BCryptAlgorithmName.Rsa, AsymmetricKeyAlgorithmId.RSA), KeyBlobDescriptor.CreateRsa(AsymmetricKeySize.KeySize8192), KeyInfoFactories.ShortKeyInfoFactory)
            },
            {
                "rsa" + AsymmetricKeySize.KeySize16384.SizeInBits.ToString(),
                new SshKeyAlgorithm(new AsymmetricKeyDescriptor("rsa", AsnTagValue.Unknown, BCryptAlgorithmName.Rsa, AsymmetricKeyAlgorithmId.RSA), KeyBlobDescriptor.CreateRsa(AsymmetricKeySize.KeySize16384), KeyInfoFactories.ShortKeyInfoFactory)
            },

            // DSA
            {
                "dsa" + AsymmetricKeySize.KeySize512.SizeInBits.ToString(),
                new SshKeyAlgorithm(new AsymmetricKeyDescriptor("dsa", AsnTagValue.Unknown, BCryptAlgorithmName.Dsa, AsymmetricKeyAlgorithmId.DSA), KeyBlobDescriptor.CreateDsa(AsymmetricKeySize.KeySize512), KeyInfoFactories.SubjectKeyInfoFactory)
            },
            {
                "dsa" + AsymmetricKeySize.KeySize1024.SizeInBits.ToString(),
                new SshKeyAlgorithm(new AsymmetricKeyDescriptor("dsa", AsnTagValue.Unknown, BCryptAlgorithmName.Dsa, AsymmetricKeyAlgorithmId.DSA), KeyBlobDescriptor.CreateDsa(AsymmetricKeySize.KeySize1024), KeyInfoFactories.SubjectKeyInfoFactory)
            },

            // Curve25519
            {
                "ecdsa-sha2-curve25519",
                new SshKeyAlgorithm(ecdsaCurve25519, KeyBlobDescriptor.CreateEcc(ecdsaCurve25519, AsymmetricKeySize.KeySize255), KeyInfoFactories.NamedKeyInfoFactory, IsCurve25519Available)
            },
            {
                "ecdh-sha2-curve25519",
                new SshKeyAlgorithm(ecdhCurve25519, KeyBlobDescriptor.CreateEcc(ecdhCurve25519, AsymmetricKeySize.KeySize255), KeyInfoFactories.BlobKeyInfoFactory, IsCurve25519Available)
            },

            // Diffie-Hellman
            {
                "dh" + AsymmetricKeySize.KeySize512.SizeInBits.ToString(),
                new SshKeyAlgorithm(dh, KeyBlobDescriptor.CreateDh(dh, AsymmetricKeySize.KeySize512), KeyInfoFactories.ExtendedKeyInfoFactory)
            },
            {
                "dh" + AsymmetricKeySize.KeySize1024.SizeInBits.ToString(),
                new SshKeyAlgorithm(dh, KeyBlobDescriptor.CreateDh(dh, AsymmetricKeySize.KeySize1024), KeyInfoFactories.ExtendedKeyInfoFactory)
            },
            {
                "dh" + AsymmetricKeySize.KeySize2048.SizeInBits.ToString(),
                new SshKeyAlgorithm(dh, KeyBlobDescriptor.CreateDh(dh, AsymmetricKeySize.KeySize2048), KeyInfoFactories.ExtendedKeyInfoFactory)
            },
            {
                "dh" + AsymmetricKeySize.KeySize4096.SizeInBits.ToString(),
                new SshKeyAlgorithm(dh, KeyBlobDescriptor.CreateDh(dh, AsymmetricKeySize.KeySize4096), KeyInfoFactories.ExtendedKeyInfoFactory)
            }
        };

        // Replaces the whole registry, so instances created on demand before a re-initialization
        // are no longer found by name.
        registry = new ConcurrentDictionary<string, SshKeyAlgorithm>(algorithms);
    }

    /// <summary>
    /// Brainpool, secp256k1 and Curve25519 entries are enabled only when not restricted and when
    /// the CNG probe reports Brainpool ECDSA support.
    /// </summary>
    private static bool IsBrainpoolAvailable() =>
        !AlgorithmFeatures.IsRestricted && CngFeatureProbe.IsEcdsaBrainpoolAvailable();

    /// <summary>
    /// Curve25519 reuses the Brainpool check without a probe of its own.
    /// </summary>
    private static bool IsCurve25519Available() => IsBrainpoolAvailable();

    #endregion

    #region Properties

    public bool IsEcdsaCompatible => isEcdsaCompatible();

    public bool IsEcdhCompatible => isEcdhCompatible();

    public bool IsRsaCompatible => isRsaCompatible();

    /// <summary>
    /// BCrypt availability is checked again on every read, so the property is false wherever BCrypt
    /// is missing.
    /// </summary>
    public bool IsEnabled => AlgorithmFeatures.IsBCryptAvailable && enabledCheck();

    public AsymmetricKeyDescriptor ComplexName { get; private set; }

    public KeyBlobDescriptor KeyData { get; private set; }

    /// <summary>
    /// Both accessors read through ComplexName, so RSA instances of every size report the same
    /// BCrypt name and id.
    /// </summary>
    public BCryptAlgorithmName BCryptAlgorithmName => ComplexName.BCryptAlgorithm;

    public AsymmetricKeyAlgorithmId AlgorithmId => ComplexName.AlgorithmId;

    /// <summary>
    /// GetOrAdd creates the list on first use, so these three properties work right after
    /// algorithmsByKind is reset.
    /// </summary>
    private static ThreadSafeList<SshKeyAlgorithm> EcdhAlgorithms =>
        algorithmsByKind.GetOrAdd(CacheKind.Ecdh, kind => new ThreadSafeList<SshKeyAlgorithm>());

    private static ThreadSafeList<SshKeyAlgorithm> EcdsaAlgorithms =>
        algorithmsByKind.GetOrAdd(CacheKind.Ecdsa, kind => new ThreadSafeList<SshKeyAlgorithm>());

    private static ThreadSafeList<SshKeyAlgorithm> RsaAlgorithms =>
        algorithmsByKind.GetOrAdd(CacheKind.Rsa, kind => new ThreadSafeList<SshKeyAlgorithm>());

    #endregion

    #region Methods

    /// <summary>
    /// A null name throws even without BCrypt, while a missing BCrypt returns null before the
    /// resolver is touched.
    /// </summary>
    public static SshKeyAlgorithm GetByName(string complexName)
    {
        if (complexName == null)
            throw new ArgumentNullException(nameof(complexName));

        if (!AlgorithmFeatures.IsBCryptAvailable)
            return null;

        // Resolution order: the registry, then a factory chosen by name that also registers the
        // result; the memoized resolver then reuses that result for later lookups of the name.
        return resolver(complexName);
    }

    /// <summary>
    /// Turns key parameters into a catalog name with FormatComplexName and resolves it through
    /// GetByName.
    /// </summary>
    public static SshKeyAlgorithm GetByBCryptTraits(KeyParameters bCryptAlgorithmTraits)
    {
        // Null traits throw before the BCrypt check, as in GetByName.
        if (bCryptAlgorithmTraits == null)
            throw new ArgumentNullException(nameof(bCryptAlgorithmTraits));

        if (bCryptAlgorithmTraits.IsKeySizeValid())
            throw new ArgumentException(nameof(bCryptAlgorithmTraits));

        // Returns null without BCrypt, since no catalog exists.
        if (!AlgorithmFeatures.IsBCryptAvailable)
            return null;

        return GetByName(FormatComplexName(bCryptAlgorithmTraits));
    }

    /// <summary>
    /// Returns the ECDH/ECDSA partner from the two-way map, or null when this algorithm has none.
    /// </summary>
    public virtual SshKeyAlgorithm GetCompatible() => GetCompatibleAlgorithm(this);

    /// <summary>
    /// Delegates to the factory given at construction; each call invokes it again.
    /// </summary>
    public virtual AlgorithmKeyBase CreateKey() => keyFactory(this);

    /// <summary>Returns a string that represents the current object.</summary>
    /// <returns>
    /// A string that represents the current object.
    /// </returns>
    public override string ToString() =>
        StringFormatter.Format("KeyInfo: {0}, BCryptAlgorithmName: {1}", KeyData, BCryptAlgorithmName);

    /// <summary>
    /// These membership tests run once per instance through the memoized delegates set in the
    /// constructor.
    /// </summary>
    private bool IsInEcdsaList() => EcdsaAlgorithms.Contains(this);

    private bool IsInEcdhList() => EcdhAlgorithms.Contains(this);

    private bool IsInRsaList() => RsaAlgorithms.Contains(this);

    /// <summary>Gets the algorithm name for the specified BCrypt algorithm traits.</summary>
    /// <param name="bCryptAlgorithmTraits">The BCrypt algorithm traits.</param>
    /// <returns>The algorithm name.</returns>
    private static string FormatComplexName(KeyParameters bCryptAlgorithmTraits)
    {
        // Curve form: lower-cased AlgorithmId, "-sha2-" and the curve, so ECDsa with curve
        // "nistp256" gives "ecdsa-sha2-nistp256".
        if (bCryptAlgorithmTraits.HasCurve)
            return StringFormatter.ConcatStrings(bCryptAlgorithmTraits.AlgorithmId.ToString().ToLowerInvariant(), "-",
                "sha2", "-", bCryptAlgorithmTraits.Curve);

        // Non-curve form: the lower-cased AlgorithmId text joined with KeySizeInBits by
        // ConcatValues.
        return StringFormatter.ConcatValues(bCryptAlgorithmTraits.AlgorithmId.ToString().ToLowerInvariant(),
            bCryptAlgorithmTraits.KeySizeInBits);
    }

    #endregion
}
