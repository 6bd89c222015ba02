/*
 * Maps each of the three TLS 1.3 cipher suites to fixed parameters: key length, tag length, a
 * size-12 descriptor, bit sizes, and the factories that build AES-GCM or ChaCha20-Poly1305 sealers
 * and openers. The public Encrypt, Decrypt, CreateEncryptor and CreateDecryptor methods check that
 * the key is initialized and hand its bytes to the protected Seal or Open. Those look up the
 * suite's factory. Without explicit parameters, GetAlgInfo builds them from the suite's tag length
 * and key length. Dispose clears the factory tables and sets a flag, after which EnsureNotDisposed
 * makes the public methods throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Provides TLS cipher suite related informations
/// </summary>
internal class AeadCipherSuites : AeadTransformProvider, HmacKeyFactory, AeadParameterSource, IDisposable, HmacFactory, KeyInfoFactory2, AeadFactory
{
	/// <summary>
	/// Set only after Dispose3 has run; EnsureNotDisposed reads it at the start of every public
	/// method except the two-argument CreateEncryptor.
	/// </summary>
	private bool disposed;

	/// <summary>
	/// Defines secret key size per cipher suite
	/// </summary>
	private readonly Dictionary<Tls13CipherSuite, KeyLength> symmetricKeyAlgs;

	/// <summary>
	/// Tag length in bytes, 16 for all three suites; read by GetAlgInfo when no parameters are
	/// supplied.
	/// </summary>
	private readonly Dictionary<Tls13CipherSuite, TagLength> tagLengths;

	/// <summary>
	/// Every suite maps to a descriptor built with 12; GetNonceSize returns it.
	/// </summary>
	private readonly Dictionary<Tls13CipherSuite, KeyDescriptor> kdfs;

	/// <summary>
	/// Opener factories used by Open; both AES suites share CreateAesGcmTransform.
	/// </summary>
	private readonly Dictionary<Tls13CipherSuite, Func<Tls13CipherSuite, DataBuffer<byte>, ConnectionEndpoints, AeadOpener>> transformFactories;

	/// <summary>
	/// Sealer factories used by Seal; its keys alone decide IsSupported and GetSupportedSuites, so
	/// a new suite must go here as well as into the other tables.
	/// </summary>
	private readonly Dictionary<Tls13CipherSuite, Func<Tls13CipherSuite, DataBuffer<byte>, ConnectionEndpoints, AeadSealer>> infoFactories;

	private const string UnsupportedAeadErrorMsg = "Unsupported AEAD in the CipherSuite: {0}";

	/// <summary>
	/// Values returned by GetKeyBits: 128, 256 and 256 for the AES-128, AES-256 and ChaCha20
	/// suites.
	/// </summary>
	private readonly Dictionary<Tls13CipherSuite, DhParameters> bulkCiphersModes;

	public virtual DhParameters GetKeyBits(Tls13CipherSuite suite)
	{
		EnsureNotDisposed();
		// The dictionary indexer throws KeyNotFoundException for a suite with no entry, as do the
		// other getters; it does not throw TlsProtocolException.
		return bulkCiphersModes[suite];
	}

	public virtual bool IsSupported(Tls13CipherSuite suite)
	{
		EnsureNotDisposed();
		return infoFactories.ContainsKey(suite);
	}

	public virtual KeyDescriptor GetNonceSize(Tls13CipherSuite suite)
	{
		EnsureNotDisposed();
		return kdfs[suite];
	}

	public virtual TagLength GetTagLength(Tls13CipherSuite suite)
	{
		EnsureNotDisposed();
		return tagLengths[suite];
	}

	public virtual DataBuffer<Tls13CipherSuite> GetSupportedSuites()
	{
		EnsureNotDisposed();
		// ToArray builds a new array of the keys present at the time of the call.
		return (DataBuffer<Tls13CipherSuite>)infoFactories.Keys.ToArray();
	}

	public virtual KeyLength GetKeyLength(Tls13CipherSuite suite)
	{
		EnsureNotDisposed();
		return symmetricKeyAlgs[suite];
	}

	public AeadCipherSuites()
	{
		// One descriptor instance is shared by both AES suites, and ChaCha20 gets its own instance
		// with the same size.
		var tls13DerivationAlgInfo = new KeyDescriptor(12);
		var keyLength = new KeyLength(16);
		symmetricKeyAlgs = new Dictionary<Tls13CipherSuite, KeyLength>
		{
			{
				Tls13CipherSuite.TLS_AES_128_GCM_SHA256,
				keyLength
			},
			{
				Tls13CipherSuite.TLS_AES_256_GCM_SHA384,
				new KeyLength(32)
			},
			{
				Tls13CipherSuite.TLS_CHACHA20_POLY1305_SHA256,
				new KeyLength(32)
			}
		};

		var tagLength = new TagLength(16);
		tagLengths = new Dictionary<Tls13CipherSuite, TagLength>
		{
			{
				Tls13CipherSuite.TLS_AES_128_GCM_SHA256,
				tagLength
			},
			{
				Tls13CipherSuite.TLS_AES_256_GCM_SHA384,
				tagLength
			},
			{
				Tls13CipherSuite.TLS_CHACHA20_POLY1305_SHA256,
				new TagLength(16)
			}
		};

		kdfs = new Dictionary<Tls13CipherSuite, KeyDescriptor>
		{
			{
				Tls13CipherSuite.TLS_AES_128_GCM_SHA256,
				tls13DerivationAlgInfo
			},
			{Tls13CipherSuite.TLS_AES_256_GCM_SHA384, tls13DerivationAlgInfo},
			{
				Tls13CipherSuite.TLS_CHACHA20_POLY1305_SHA256,
				new KeyDescriptor(12)
			}
		};

		var bulkCipherModeWithAuthTag128 = new DhParameters(128);
		var bulkCipherModeWithAuthTag256 = new DhParameters(256);
		var bulkCipherModeWithAuthTag256_04 = new DhParameters(256);
		bulkCiphersModes = new Dictionary<Tls13CipherSuite, DhParameters>
		{
			{
				Tls13CipherSuite.TLS_AES_128_GCM_SHA256,
				bulkCipherModeWithAuthTag128
			},
			{
				Tls13CipherSuite.TLS_AES_256_GCM_SHA384,
				bulkCipherModeWithAuthTag256
			},
			{
				Tls13CipherSuite.TLS_CHACHA20_POLY1305_SHA256,
				bulkCipherModeWithAuthTag256_04
			}
		};

		transformFactories = new Dictionary<Tls13CipherSuite, Func<Tls13CipherSuite, DataBuffer<byte>, ConnectionEndpoints, AeadOpener>>
		{
			{
				Tls13CipherSuite.TLS_AES_128_GCM_SHA256,
				CreateAesGcmTransform
			},
			{
				Tls13CipherSuite.TLS_AES_256_GCM_SHA384,
				CreateAesGcmTransform
			},
			{Tls13CipherSuite.TLS_CHACHA20_POLY1305_SHA256, CreateChachaPolyTransform}
		};
		infoFactories = new Dictionary<Tls13CipherSuite, Func<Tls13CipherSuite, DataBuffer<byte>, ConnectionEndpoints, AeadSealer>>
		{
			{
				Tls13CipherSuite.TLS_AES_128_GCM_SHA256,
				CreateAesGcmStaticInfo
			},
			{Tls13CipherSuite.TLS_AES_256_GCM_SHA384, CreateAesGcmStaticInfo},
			{
				Tls13CipherSuite.TLS_CHACHA20_POLY1305_SHA256,
				CreateChachaPolySimpleInfo
			}
		};
	}

	/// <summary>
	/// A second call returns early. The flag is set only after Dispose3 returns, so if clearing
	/// throws, the object still counts as live.
	/// </summary>
	public void Dispose()
	{
		if (disposed)
		{
			return;
		}
		Dispose3(disposing: true);
		disposed = true;
	}

	public HmacKeyInfoBuilder Encrypt(Tls13CipherSuite suite, AeadKeyContext keyContext, ConnectionEndpoints parameters)
	{
		EnsureNotDisposed();
		// The caller's parameters go straight to the factory, so the key and tag lengths in the
		// tables are not consulted on this path.
		keyContext.EnsureInitialized();
		return Seal(suite, keyContext.Bytes, parameters);
	}

	public HmacKeyInfoBuilder Encrypt(Tls13CipherSuite suite, AeadKeyContext keyContext)
	{
		EnsureNotDisposed();
		keyContext.EnsureInitialized();
		// CreateSealer derives the parameters from the tables through GetAlgInfo.
		return CreateSealer(suite, keyContext.Bytes);
	}

	public HmacBuilder Decrypt(Tls13CipherSuite suite, DhKeyMaterial keyMaterial, ConnectionEndpoints parameters)
	{
		EnsureNotDisposed();
		keyMaterial.EnsureInitialized();
		// This also goes through Seal, so it yields a sealer from infoFactories, just as Encrypt
		// does.
		return Seal(suite, keyMaterial.Bytes, parameters);
	}

	public HmacBuilder Decrypt(Tls13CipherSuite suite, DhKeyMaterial keyMaterial)
	{
		EnsureNotDisposed();
		keyMaterial.EnsureInitialized();
		return CreateSealer(suite, keyMaterial.Bytes);
	}

	public KeyInfoBuilder CreateEncryptor(Tls13CipherSuite suite, AeadKeyContext keyContext, ConnectionEndpoints parameters)
	{
		EnsureNotDisposed();
		keyContext.EnsureInitialized();
		return Open(suite, keyContext.Bytes, parameters);
	}

	public KeyInfoBuilder CreateEncryptor(Tls13CipherSuite suite, AeadKeyContext keyContext)
	{
		// No disposal check here; the two-argument Open performs it before anything else runs.
		keyContext.EnsureInitialized();
		return Open(suite, keyContext.Bytes);
	}

	public AeadTransformBuilder CreateDecryptor(Tls13CipherSuite suite, DhKeyMaterial keyMaterial, ConnectionEndpoints parameters)
	{
		EnsureNotDisposed();
		keyMaterial.EnsureInitialized();
		return Open(suite, keyMaterial.Bytes, parameters);
	}

	public AeadTransformBuilder CreateDecryptor(Tls13CipherSuite suite, DhKeyMaterial keyMaterial)
	{
		EnsureNotDisposed();
		keyMaterial.EnsureInitialized();
		return Open(suite, keyMaterial.Bytes);
	}

	protected virtual AeadSealer Seal(Tls13CipherSuite suite, DataBuffer<byte> key, ConnectionEndpoints parameters)
	{
		// After Dispose this table is empty, so any suite reaching this lookup throws
		// TlsProtocolException with the suite in the message.
		if (!infoFactories.TryGetValue(suite, out var create))
		{
			throw new TlsProtocolException(StringFormatter.Format(UnsupportedAeadErrorMsg, new object[] { suite }));
		}
		return create(suite, key, parameters);
	}

	protected AeadSealer CreateSealer(Tls13CipherSuite suite, DataBuffer<byte> fixedKeyMaterial)
	{
		// GetAlgInfo reads through the public getters. Those check disposal and throw
		// KeyNotFoundException for an unknown suite before Seal's own error can be raised.
		var algInfo = GetAlgInfo(suite);
		return Seal(suite, fixedKeyMaterial, algInfo);
	}

	protected virtual AeadOpener Open(Tls13CipherSuite suite, DataBuffer<byte> key, ConnectionEndpoints parameters)
	{
		// Mirrors Seal but looks up transformFactories.
		if (!transformFactories.TryGetValue(suite, out var create))
		{
			throw new TlsProtocolException(StringFormatter.Format(UnsupportedAeadErrorMsg, new object[] { suite }));
		}
		return create(suite, key, parameters);
	}

	protected virtual AeadOpener Open(Tls13CipherSuite suite, DataBuffer<byte> fixedKeyMaterial)
	{
		EnsureNotDisposed();
		var algInfo = GetAlgInfo(suite);
		return Open(suite, fixedKeyMaterial, algInfo);
	}

	protected void Dispose3(bool disposing)
	{
		// Only the disposing path clears anything, and only the two factory tables are emptied;
		// the length and size tables are kept.
		if (!disposing)
		{
			return;
		}
		infoFactories.Clear();
		transformFactories.Clear();
	}

	protected virtual void EnsureNotDisposed()
	{
		if (disposed)
		{
			ExceptionHelper.ThrowDisposed(GetType());
		}
	}

	private ConnectionEndpoints GetAlgInfo(Tls13CipherSuite suite)
	{
		// For example, TLS_AES_256_GCM_SHA384 yields tag length 16 and key length 32.
		var tagLength = GetTagLength(suite);
		var keyLength = GetKeyLength(suite);
		return new ConnectionEndpoints(tagLength, keyLength);
	}

	private static AeadOpener CreateAesGcmTransform(Tls13CipherSuite suite, DataBuffer<byte> fixedKeyMaterial, ConnectionEndpoints parameters)
	{
		// The key is copied into an array by ToArray, and two values read from parameters are
		// passed to the AES-GCM opener.
		return new AeadOpener(AesGcmFactory.CreateOpener(fixedKeyMaterial.ToArray(), parameters.Session.Length, parameters.Channel.Value));
	}

	private static AeadSealer CreateAesGcmStaticInfo(Tls13CipherSuite suite, DataBuffer<byte> fixedKeyMaterial, ConnectionEndpoints parameters)
	{
		return new AeadSealer(AesGcmFactory.CreateSealer(fixedKeyMaterial.ToArray(), parameters.Session.Length, parameters.Channel.Value));
	}

	private static AeadSealer CreateChachaPolySimpleInfo(Tls13CipherSuite suite, DataBuffer<byte> fixedKeyMaterial, ConnectionEndpoints _)
	{
		// The parameters are ignored, so only the key bytes reach the ChaCha20-Poly1305 sealer.
		return new AeadSealer(new ChaCha20Poly1305Sealer(fixedKeyMaterial.ToArray()));
	}

	private static AeadOpener CreateChachaPolyTransform(Tls13CipherSuite suite, DataBuffer<byte> fixedKeyMaterial, ConnectionEndpoints _)
	{
		return new AeadOpener(new ChaCha20Poly1305Opener(fixedKeyMaterial.ToArray()));
	}
}
