/// <summary>
/// Describes how a key of a given size is exported and imported as CNG blobs: it names the private
/// and public blob types and holds an optional converter. Instances come only from the static
/// factories. Those factories build a cache key from the blob ids, the bit size and, where given, a
/// curve name, then reuse the first instance stored under that key in a concurrent dictionary.
/// Lookup by name goes through a resolver that sends RSA, DSA and DH names to handlers, and each
/// handler first reads the size through AsymmetricKeySize.FromName.
/// </summary>
internal class CngKeyInfo
{
	static CngKeyInfo()
	{
		Cache = new System.Collections.Concurrent.ConcurrentDictionary<string, CngKeyInfo>();
		InitializeResolver();
	}

	private static void InitializeResolver()
	{
		resolver = ResolverFactory2.Create<CngKeyInfo>(new System.Func<string, System.Func<string, CngKeyInfo>>[3]
		{
			(string name) => (!AlgorithmNameMatcher.IsRsa(name)) ? null : new System.Func<string, CngKeyInfo>(FromRsaName),
			(string name) => (!AlgorithmNameMatcher.IsDsa(name)) ? null : new System.Func<string, CngKeyInfo>(FromDsaName),
			(string name) => (!AlgorithmNameMatcher.IsDh(name)) ? null : new System.Func<string, CngKeyInfo>(FromDhName)
		});
	}

	private CngKeyInfo(AsymmetricKeySize keySize, string exportPrivateBlobId, string exportPublicBlobId, IKeyBlobConverter specification)
	{
		if (keySize == null)
		{
			throw new System.ArgumentNullException("keySize");
		}
		KeySize = keySize;
		// Null ids become empty strings, so the export ids are never null; the import ids are left
		// unset here.
		ExportPublicBlobId = exportPublicBlobId ?? string.Empty;
		ExportPrivateBlobId = exportPrivateBlobId ?? string.Empty;
		Specification = specification;
	}

	public AsymmetricKeySize KeySize
	{
		get
		{
			return keySize;
		}
		private set
		{
			keySize = value;
		}
	}

	public string ExportPublicBlobId
	{
		get
		{
			return exportPublicBlobId;
		}
		private set
		{
			exportPublicBlobId = value;
		}
	}

	public string ExportPrivateBlobId
	{
		get
		{
			return exportPrivateBlobId;
		}
		private set
		{
			exportPrivateBlobId = value;
		}
	}

	public string ImportPrivateBlobId
	{
		get
		{
			// Falls back to the export id while unset. Only GetOrCreateWithImportIds sets it, so
			// RSA imports use RSAPRIVATEBLOB while RSA exports use RSAFULLPRIVATEBLOB.
			return importPrivateBlobId ?? ExportPrivateBlobId;
		}
		private set
		{
			importPrivateBlobId = value;
		}
	}

	public string ImportPublicBlobId
	{
		get
		{
			return importPublicBlobId ?? ExportPublicBlobId;
		}
		private set
		{
			importPublicBlobId = value;
		}
	}

	public IKeyBlobConverter Specification
	{
		get
		{
			return specification;
		}
		private set
		{
			specification = value;
		}
	}

	public bool HasSpecification => Specification != null;

	public override string ToString()
	{
		return StringFormatter.Format("KeySize: {0}, ExportBCryptPublicKeyBlobId: {1}, ExportBCryptPrivateKeyBlobId: {2}, ImportBCryptPrivateKeyBlobId: {3}, ImportBCryptPublicKeyBlobId: {4}", KeySize, ExportPublicBlobId, ExportPrivateBlobId, ImportPrivateBlobId, ImportPublicBlobId);
	}

	public static CngKeyInfo FromEccKey(CngKeyDescriptor descriptor, AsymmetricKeySize keySize)
	{
		AsymmetricKeyConverter converter = new AsymmetricKeyConverter(descriptor, keySize);
		// The descriptor's name joins the cache key as the curve name, so curves with equal size
		// and blob types get separate entries, each with its own converter.
		return GetOrCreate("ECCPRIVATEBLOB", "ECCPUBLICBLOB", keySize, converter, descriptor.Name);
	}

	public static CngKeyInfo FromDhKey(CngKeyDescriptor descriptor, AsymmetricKeySize keySize)
	{
		// Passes the descriptor name as the curve name, whereas FromDhKeySize passes null, so the
		// two paths can produce different cache entries for the same size.
		return GetOrCreate("DHPRIVATEBLOB", "DHPUBLICBLOB", keySize, ExchangeAlgorithms.DiffieHellmanKeyExchange, descriptor.Name);
	}

	public static CngKeyInfo FromRsaKey(AsymmetricKeySize keySize)
	{
		return GetOrCreateWithImportIds("RSAFULLPRIVATEBLOB", "RSAPUBLICBLOB", "RSAPRIVATEBLOB", "RSAPUBLICBLOB", keySize, ExchangeAlgorithms.PrimaryKeyExchange);
	}

	public static CngKeyInfo FromDsaKey(AsymmetricKeySize keySize)
	{
		// Uses the <= operator, so sizes up to 1024 bits take CurveKeyExchange: 1024 does, and
		// 2048 takes FallbackKeyExchange.
		return GetOrCreate("DSAPRIVATEBLOB", "DSAPUBLICBLOB", keySize, (keySize <= AsymmetricKeySize.KeySize1024Value) ? ExchangeAlgorithms.CurveKeyExchange : ExchangeAlgorithms.FallbackKeyExchange, null);
	}

	public static CngKeyInfo FromBlobIds(AsymmetricKeySize keySize, string privateBlobId, string publicBlobId)
	{
		return FromBlobIdsAndSpec(keySize, privateBlobId, publicBlobId, null);
	}

	public static CngKeyInfo FromBlobIdsAndSpec(AsymmetricKeySize keySize, string privateBlobId, string publicBlobId, IKeyBlobConverter specification)
	{
		return GetOrCreate(privateBlobId, publicBlobId, keySize, specification, null);
	}

	public static CngKeyInfo FromAlgorithmName(string name)
	{
		// The resolver picks FromRsaName, FromDsaName or FromDhName by family. Each of these
		// returns null when the size in the name does not parse or fails validation.
		return resolver.GetFactory(name)(name);
	}

	private static CngKeyInfo FromRsaName(string name)
	{
		AsymmetricKeySize keySize = AsymmetricKeySize.FromName(name);
		if (keySize != null)
		{
			return FromRsaKey(keySize);
		}
		return null;
	}

	private static CngKeyInfo FromDhName(string name)
	{
		AsymmetricKeySize keySize = AsymmetricKeySize.FromName(name);
		if (keySize != null)
		{
			return FromDhKeySize(keySize);
		}
		return null;
	}

	private static CngKeyInfo FromDhKeySize(AsymmetricKeySize keySize)
	{
		return GetOrCreate("DHPRIVATEBLOB", "DHPUBLICBLOB", keySize, ExchangeAlgorithms.DiffieHellmanKeyExchange, null);
	}

	private static CngKeyInfo FromDsaName(string name)
	{
		AsymmetricKeySize keySize = AsymmetricKeySize.FromName(name);
		if (keySize != null)
		{
			return FromDsaKey(keySize);
		}
		return null;
	}

	private static CngKeyInfo GetOrCreate(string exportPrivateBlobId, string exportPublicBlobId, AsymmetricKeySize keySize, IKeyBlobConverter specification, string curveName)
	{
		// The specification is not part of the key. A later call with the same ids, size and curve
		// therefore returns the instance stored first, with that instance's specification rather
		// than the one passed in.
		string key = BuildKey(exportPrivateBlobId, exportPublicBlobId, keySize.SizeInBits, curveName);
		if (!Cache.TryGetValue(key, out var value))
		{
			value = new CngKeyInfo(keySize, exportPrivateBlobId, exportPublicBlobId, specification);
			// Two threads may both build an instance, but GetOrAdd keeps whichever was stored
			// first and returns it to both, so callers share one object per key.
			value = Cache.GetOrAdd(key, value);
		}
		return value;
	}

	private static CngKeyInfo GetOrCreateWithImportIds(string exportPrivateBlobId, string exportPublicBlobId, string importPrivateBlobId, string importPublicBlobId, AsymmetricKeySize keySize, IKeyBlobConverter specification)
	{
		// Import ids are part of this key, in the order export private, export public, import
		// public, import private, followed by the size.
		string key = BuildKey(exportPrivateBlobId, exportPublicBlobId, importPublicBlobId, importPrivateBlobId, keySize.SizeInBits);
		if (!Cache.TryGetValue(key, out var value))
		{
			value = new CngKeyInfo(keySize, exportPrivateBlobId, exportPublicBlobId, specification)
			{
				ImportPrivateBlobId = importPrivateBlobId,
				ImportPublicBlobId = importPublicBlobId
			};
			value = Cache.GetOrAdd(key, value);
		}
		return value;
	}

	private static string BuildKey(params object[] parts)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		object[] array = parts;
		for (int i = 0; i < array.Length; i++)
		{
			object part = array[i];
			// Null parts are skipped, so a missing curve name adds nothing to the key.
			if (part != null)
			{
				TextAppender.AppendValue(stringBuilder, part);
			}
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Entries are never removed; the cache grows with each distinct combination requested.
	/// </summary>
	private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, CngKeyInfo> Cache;

	private static FactoryResolver<CngKeyInfo> resolver;

	private string importPrivateBlobId;

	private string importPublicBlobId;

	private AsymmetricKeySize keySize;

	private string exportPublicBlobId;

	private string exportPrivateBlobId;

	private IKeyBlobConverter specification;
}
