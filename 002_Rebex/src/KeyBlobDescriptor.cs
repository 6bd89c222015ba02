/*
 * Describes which key blob identifiers, for export and for import, and which extra format data go
 * with a key size for RSA, DSA, DH and ECC keys. Every factory ends in FromIds or FromImportIds,
 * which intern instances in a process-wide concurrent cache so that equal requests share one
 * object. FromAlgorithmName reads the size with AsymmetricKeySize.FromName, picks the family
 * factory through a resolver, and returns null when no size can be read. The import identifiers
 * fall back to the export identifiers unless set explicitly, and only the RSA path sets them.
 */
using System;
using System.Collections.Concurrent;
using System.Text;

internal class KeyBlobDescriptor
{
	/// <summary>
	/// Keys are the non-null parts joined with no separator, e.g. "DSAPRIVATEBLOBDSAPUBLICBLOB1024"
	/// for a 1024-bit DSA descriptor.
	/// </summary>
	private static readonly ConcurrentDictionary<string, KeyBlobDescriptor> cache;
	private static FactoryResolver<KeyBlobDescriptor> match;

	private string _importPrivateBlobId;
	private string _importPublicBlobId;
	private AsymmetricKeySize _keySize;
	private string _exportPublicBlobId;
	private string _exportPrivateBlobId;
	private IBlobKeyFormat _blobFormat;

	static KeyBlobDescriptor()
	{
		cache = new ConcurrentDictionary<string, KeyBlobDescriptor>();

		match = ResolverFactory.Create<KeyBlobDescriptor>(new Func<string, Func<string, KeyBlobDescriptor>>[]
		{
			x => AlgorithmNameMatcher.IsRsa(x) ? new Func<string, KeyBlobDescriptor>(FromRsaName) : null,
			x => AlgorithmNameMatcher.IsDsa(x) ? new Func<string, KeyBlobDescriptor>(FromDsaName) : null,
			x => AlgorithmNameMatcher.IsDh(x) ? new Func<string, KeyBlobDescriptor>(FromDhName) : null
		});
	}

	/// <summary>
	/// Null identifiers become empty strings, and the import identifiers stay unset so their
	/// getters return the export ones; a null key size throws.
	/// </summary>
	private KeyBlobDescriptor(
		AsymmetricKeySize keySize,
		string exportPrivateBlobId,
		string exportPublicBlobId,
		IBlobKeyFormat blobFormat)
	{
		if (keySize == null)
			throw new ArgumentNullException(nameof(keySize));

		KeySize = keySize;
		ExportPublicBlobId = exportPublicBlobId ?? string.Empty;
		ExportPrivateBlobId = exportPrivateBlobId ?? string.Empty;
		BlobFormat = blobFormat;
	}

	/// <summary>
	/// Key size.
	/// </summary>
	public AsymmetricKeySize KeySize
	{
		get => this._keySize;
		private set => this._keySize = value;
	}

	public string ImportPublicBlobId
	{
		// Unless the object initializer in FromImportIds set it, this returns the export
		// identifier, e.g. "DSAPUBLICBLOB" for DSA.
		get => this._importPublicBlobId ?? this.ExportPublicBlobId;
		private set => this._importPublicBlobId = value;
	}

	public string ImportPrivateBlobId
	{
		get => this._importPrivateBlobId ?? this.ExportPrivateBlobId;
		private set => this._importPrivateBlobId = value;
	}

	/// <summary>
	/// The BCrypt Public Key blob id.
	/// </summary>
	public string ExportPublicBlobId
	{
		get => this._exportPublicBlobId;
		private set => this._exportPublicBlobId = value;
	}

	/// <summary>
	/// The BCrypt Private Key blob id.
	/// </summary>
	public string ExportPrivateBlobId
	{
		get => this._exportPrivateBlobId;
		private set => this._exportPrivateBlobId = value;
	}

	/// <summary>
	/// Additional data required when importing a key.
	/// </summary>
	public IBlobKeyFormat BlobFormat
	{
		get => this._blobFormat;
		private set => this._blobFormat = value;
	}

	public bool HasBlobFormat => this.BlobFormat != null;

	public override string ToString() => $"KeySize: {KeySize}, ExportBCryptPublicKeyBlobId: {ExportPublicBlobId}, ExportBCryptPrivateKeyBlobId: {ExportPrivateBlobId}, ImportBCryptPrivateKeyBlobId: {ImportPrivateBlobId}, ImportBCryptPublicKeyBlobId: {ImportPublicBlobId}";

	/// <summary>
	/// The descriptor name joins the cache key, so curves of equal size get separate entries; a new
	/// format object is built on each call even when a cached instance is returned.
	/// </summary>
	public static KeyBlobDescriptor CreateEcc(AsymmetricKeyDescriptor descriptor, AsymmetricKeySize keySize) =>
		FromIds(
			"ECCPRIVATEBLOB",
			"ECCPUBLICBLOB",
			keySize,
			new AsymmetricAlgorithmKeyFormat(descriptor, keySize),
			descriptor.Name);

	/// <summary>
	/// Includes the descriptor name in the cache key, whereas CreateDhFromSize passes null, so the
	/// two give separate cache entries for the same identifiers and size.
	/// </summary>
	public static KeyBlobDescriptor CreateDh(AsymmetricKeyDescriptor descriptor, AsymmetricKeySize keySize) =>
		FromIds(
			"DHPRIVATEBLOB",
			"DHPUBLICBLOB",
			keySize,
			AlgorithmRegistry.QuinaryAlgorithm,
			descriptor.Name);

	/// <summary>
	/// Exports with the full private blob but imports with the plain private blob; both public
	/// identifiers are the same.
	/// </summary>
	public static KeyBlobDescriptor CreateRsa(AsymmetricKeySize keySize) =>
		FromImportIds(
			"RSAFULLPRIVATEBLOB",
			"RSAPUBLICBLOB",
			"RSAPRIVATEBLOB",
			"RSAPUBLICBLOB",
			keySize,
			AlgorithmRegistry.PrimaryAlgorithm);

	public static KeyBlobDescriptor CreateDsa(AsymmetricKeySize keySize)
	{
		// 1024 bits or fewer selects the secondary format, more selects the tertiary one; sizes
		// from FromDsaName never exceed 1024, so that path always gets the secondary format.
		IBlobKeyFormat blobFormat = keySize <= AsymmetricKeySize.KeySize1024 ? AlgorithmRegistry.SecondaryAlgorithm : AlgorithmRegistry.TertiaryAlgorithm;
		return FromIds(
			"DSAPRIVATEBLOB",
			"DSAPUBLICBLOB",
			keySize,
			blobFormat,
			null);
	}

	public static KeyBlobDescriptor CreateWithBlobNames(AsymmetricKeySize keySize, string privateBlobId, string publicBlobId) =>
		CreateWithBlobNamesAndFormat(keySize, privateBlobId, publicBlobId, null);

	public static KeyBlobDescriptor CreateWithBlobNamesAndFormat(AsymmetricKeySize keySize, string privateBlobId, string publicBlobId, IBlobKeyFormat blobFormat) =>
		FromIds(
			privateBlobId,
			publicBlobId,
			keySize,
			blobFormat,
			null);

	/// <summary>
	/// The matched family factory returns null when AsymmetricKeySize.FromName cannot read a valid
	/// size from the name.
	/// </summary>
	public static KeyBlobDescriptor FromAlgorithmName(string algorithmName) => match.Resolve(algorithmName).Invoke(algorithmName);

	private static KeyBlobDescriptor FromRsaName(string algorithmName)
	{
		var keySize = AsymmetricKeySize.FromName(algorithmName);
		return keySize != null ? CreateRsa(keySize) : null;
	}

	private static KeyBlobDescriptor FromDhName(string algorithmName)
	{
		var keySize = AsymmetricKeySize.FromName(algorithmName);
		return keySize != null ? CreateDhFromSize(keySize) : null;
	}

	private static KeyBlobDescriptor CreateDhFromSize(AsymmetricKeySize keySize) =>
		FromIds(
			"DHPRIVATEBLOB",
			"DHPUBLICBLOB",
			keySize,
			AlgorithmRegistry.QuinaryAlgorithm,
			null);

	private static KeyBlobDescriptor FromDsaName(string algorithmName)
	{
		var keySize = AsymmetricKeySize.FromName(algorithmName);
		return keySize != null ? CreateDsa(keySize) : null;
	}

	private static KeyBlobDescriptor FromIds(
		string privateKeyPrefix,
		string publicKeyPrefix,
		AsymmetricKeySize bits,
		IBlobKeyFormat blobFormat,
		string keystoreId)
	{
		// The blob format does not take part in the key, so the first instance cached for a key
		// decides the BlobFormat seen by later callers.
		var key = ConcatNonNull(privateKeyPrefix, publicKeyPrefix, bits.SizeInBits, keystoreId);

		if (cache.TryGetValue(key, out var algorithm))
			return algorithm;

		// Built before GetOrAdd, so concurrent callers may each create an instance and then
		// discard it.
		algorithm = new KeyBlobDescriptor(bits, privateKeyPrefix, publicKeyPrefix, blobFormat);

		// pokud někdo mezitím přidal jinou instanci s tímtéž klíčem, vezmeme instanci ze slovníku
		return cache.GetOrAdd(key, algorithm);
	}

	private static KeyBlobDescriptor FromImportIds(
		string exportPrivateBlobId,
		string exportPublicBlobId,
		string importPrivateBlobId,
		string importPublicBlobId,
		AsymmetricKeySize bits,
		IBlobKeyFormat blobFormat)
	{
		// The order is export private, export public, import public, import private, then size,
		// e.g. "RSAFULLPRIVATEBLOBRSAPUBLICBLOBRSAPUBLICBLOBRSAPRIVATEBLOB2048".
		var key = ConcatNonNull(exportPrivateBlobId, exportPublicBlobId, importPublicBlobId, importPrivateBlobId, bits.SizeInBits);

		if (cache.TryGetValue(key, out var algorithm))
			return algorithm;

		algorithm = new KeyBlobDescriptor(bits, exportPrivateBlobId, exportPublicBlobId, blobFormat)
		{
			ImportPrivateBlobId = importPrivateBlobId,
			ImportPublicBlobId = importPublicBlobId
		};

		// pokud někdo mezitím přidal jinou instanci s tímtéž klíčem, vezmeme instanci ze slovníku
		return cache.GetOrAdd(key, algorithm);
	}

	/// <summary>
	/// Skips null values and appends the rest through AppendInvariant; with every value null the
	/// result is an empty string.
	/// </summary>
	private static string ConcatNonNull(params object[] values)
	{
		var builder = new StringBuilder();
		foreach (var value in values)
		{
			if (value != null)
				StringBuilderExtensions.AppendInvariant(builder, value);
		}

		return builder.ToString();
	}
}
