using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// One asymmetric key of any algorithm the code uses: RSA, DSA, ECDSA and ECDH on the NIST curves,
/// Diffie-Hellman, and the plugin algorithms Ed25519 and Curve25519. The platform algorithms are
/// handed on to System.Security.Cryptography; Ed25519 and Curve25519 come from the factories
/// registered with RegisterAlgorithm.
/// </summary>
internal class CryptoProvider : IDisposable
{
	internal const string OidRsa = "1.2.840.113549.1.1.1";
	internal const string OidDsa = "1.2.840.10040.4.1";
	internal const string OidEc = "1.2.840.10045.2.1";
	internal const string OidP256 = "1.2.840.10045.3.1.7";
	internal const string OidP384 = "1.3.132.0.34";
	internal const string OidP521 = "1.3.132.0.35";

	private static readonly List<Func<string, object>> s_factories = new List<Func<string, object>>();

	private AsymmetricKeyAlgorithmId _algorithm;
	private string _curve;
	private AsymmetricAlgorithm _key;
	private Ed25519 _ed25519;
	private Curve25519 _curve25519;
	private DiffieHellmanParameters _dh;
	private bool _keyNotOwned;

	public AsymmetricKeyAlgorithmId Algorithm => _algorithm;

	public AsymmetricKeyAlgorithmId KeyAlgorithm => _algorithm;

	/// <summary>OID of the curve for ECDSA, ECDH, Ed25519 and Curve25519 keys.</summary>
	public string Curve => _curve;

	internal RSA Rsa => _key as RSA;
	internal DSA Dsa => _key as DSA;
	internal ECDsa ECDsa => _key as ECDsa;
	internal Ed25519 Ed25519 => _ed25519;

	public bool IsEmpty => _key == null && _ed25519 == null && _curve25519 == null && _dh.P == null;

	public int KeySize
	{
		get
		{
			if (_key != null) return _key.KeySize;
			if (_ed25519 != null) return _ed25519.KeySize;
			if (_curve25519 != null) return _curve25519.KeySize;
			if (_dh.P != null) return (int)new BigInteger(_dh.P, true, true).GetBitLength();
			return 0;
		}
	}

	// plugins

	public static void RegisterAlgorithm(Func<string, object> factory)
	{
		if (factory == null) throw new ArgumentNullException(nameof(factory));
		lock (s_factories)
			s_factories.Add(factory);
	}

	private static object CreatePlugin(string name)
	{
		lock (s_factories)
		{
			foreach (var factory in s_factories)
			{
				var alg = factory(name);
				if (alg != null) return alg;
			}
		}
		return null;
	}

	/// <summary>
	/// Tells whether the algorithm (with the curve OID for elliptic curve algorithms) can be used here.
	/// </summary>
	public static bool IsAlgorithmSupported(AsymmetricKeyAlgorithmId algorithm, string curve, int keySize)
	{
		switch (algorithm)
		{
			case AsymmetricKeyAlgorithmId.RSA:
			case AsymmetricKeyAlgorithmId.DSA:
			case AsymmetricKeyAlgorithmId.DiffieHellman:
				return true;
			case AsymmetricKeyAlgorithmId.ECDsa:
			case AsymmetricKeyAlgorithmId.ECDH:
				if (curve == OidP256 || curve == OidP384 || curve == OidP521) return true;
				return CreatePlugin(curve) != null;
			case AsymmetricKeyAlgorithmId.EdDsa:
				return CreatePlugin(curve) is Ed25519;
			default:
				return false;
		}
	}

	public static bool res(AsymmetricKeyAlgorithmId algorithm, string curve, int keySize) => IsAlgorithmSupported(algorithm, curve, keySize);

	// key generation

	public void GenerateKey(AsymmetricKeyAlgorithmId algorithm, int keySize)
	{
		Reset();
		_algorithm = algorithm;
		switch (algorithm)
		{
			case AsymmetricKeyAlgorithmId.RSA:
				_key = RSA.Create(keySize);
				break;
			case AsymmetricKeyAlgorithmId.DSA:
				_key = DSA.Create(keySize);
				break;
			default:
				throw new NotSupportedException("Algorithm " + algorithm + " needs a curve.");
		}
	}

	public void GenerateKey(AsymmetricKeyAlgorithmId algorithm, string curve)
	{
		Reset();
		_algorithm = algorithm;
		_curve = curve;
		switch (algorithm)
		{
			case AsymmetricKeyAlgorithmId.ECDsa:
				_key = ECDsa.Create(GetCurve(curve));
				break;
			case AsymmetricKeyAlgorithmId.ECDH:
				if (curve == Curve25519.Oid || curve == "curve25519")
				{
					_curve25519 = CreatePlugin(curve) as Curve25519 ?? throw new NotSupportedException("Curve25519 is only supported with a plugin.");
					_curve25519.GenerateKey();
				}
				else
				{
					_key = ECDiffieHellman.Create(GetCurve(curve));
				}
				break;
			case AsymmetricKeyAlgorithmId.EdDsa:
				_ed25519 = CreatePlugin(curve) as Ed25519 ?? throw new NotSupportedException("Ed25519 is only supported with a plugin.");
				_ed25519.GenerateKey();
				break;
			default:
				throw new NotSupportedException("Algorithm " + algorithm + " has no curve.");
		}
	}

	private static ECCurve GetCurve(string curve)
	{
		switch (curve)
		{
			case OidP256: case "secp256r1": return ECCurve.NamedCurves.nistP256;
			case OidP384: case "secp384r1": return ECCurve.NamedCurves.nistP384;
			case OidP521: case "secp521r1": return ECCurve.NamedCurves.nistP521;
		}
		if (CreatePlugin(curve) is EllipticCurveAlgorithm ec)
			return ec.Curve;
		throw new NotSupportedException("Curve " + curve + " is not supported.");
	}

	internal static string GetCurveOid(ECCurve curve)
	{
		string oid = curve.Oid?.Value;
		if (oid == null)
		{
			switch (curve.Oid?.FriendlyName)
			{
				case "nistP256": case "ECDSA_P256": return OidP256;
				case "nistP384": case "ECDSA_P384": return OidP384;
				case "nistP521": case "ECDSA_P521": return OidP521;
			}
		}
		return oid;
	}

	// key import and export

	internal void ImportKey(AsymmetricAlgorithm key, AsymmetricKeyAlgorithmId algorithm, string curve)
	{
		Reset();
		_key = key;
		_algorithm = algorithm;
		_curve = curve;
	}

	internal void ImportEd25519(Ed25519 key)
	{
		Reset();
		_algorithm = AsymmetricKeyAlgorithmId.EdDsa;
		_curve = Ed25519.Oid;
		_ed25519 = key;
	}

	internal static Ed25519 CreateEd25519()
	{
		return CreatePlugin(Ed25519.Oid) as Ed25519 ?? throw new NotSupportedException("Ed25519 keys are only supported with a plugin.");
	}

	public void ImportPublicKey(PublicKeyInfo publicKeyInfo)
	{
		if (publicKeyInfo == null) throw new ArgumentNullException(nameof(publicKeyInfo));
		byte[] der = publicKeyInfo.ToBytes();
		string oid = publicKeyInfo.KeyAlgorithm.Oid.Value;
		switch (oid)
		{
			case OidRsa:
				var rsa = RSA.Create();
				rsa.ImportSubjectPublicKeyInfo(der, out _);
				ImportKey(rsa, AsymmetricKeyAlgorithmId.RSA, null);
				break;
			case OidDsa:
				var dsa = DSA.Create();
				dsa.ImportSubjectPublicKeyInfo(der, out _);
				ImportKey(dsa, AsymmetricKeyAlgorithmId.DSA, null);
				break;
			case OidEc:
				var ec = ECDsa.Create();
				ec.ImportSubjectPublicKeyInfo(der, out _);
				ImportKey(ec, AsymmetricKeyAlgorithmId.ECDsa, GetCurveOid(ec.ExportParameters(false).Curve));
				break;
			case Ed25519.Oid:
				var ed = CreateEd25519();
				ed.ImportPublicKey(publicKeyInfo.GetPublicKeyBytes());
				ImportEd25519(ed);
				break;
			default:
				throw new CryptographicException("Unsupported public key algorithm " + oid + ".");
		}
	}

	public void ImportPrivateKey(PrivateKeyInfo privateKeyInfo)
	{
		if (privateKeyInfo == null) throw new ArgumentNullException(nameof(privateKeyInfo));
		byte[] der = privateKeyInfo.ToBytes();
		string oid = privateKeyInfo.KeyAlgorithm.Oid.Value;
		switch (oid)
		{
			case OidRsa:
				var rsa = RSA.Create();
				rsa.ImportPkcs8PrivateKey(der, out _);
				ImportKey(rsa, AsymmetricKeyAlgorithmId.RSA, null);
				break;
			case OidDsa:
				var dsa = DSA.Create();
				dsa.ImportPkcs8PrivateKey(der, out _);
				ImportKey(dsa, AsymmetricKeyAlgorithmId.DSA, null);
				break;
			case OidEc:
				var ec = ECDsa.Create();
				ec.ImportPkcs8PrivateKey(der, out _);
				ImportKey(ec, AsymmetricKeyAlgorithmId.ECDsa, GetCurveOid(ec.ExportParameters(false).Curve));
				break;
			case Ed25519.Oid:
				// RFC 8410: the private key octet string holds another octet string with the seed
				var ed = CreateEd25519();
				ed.ImportPrivateKey(new AsnReader(privateKeyInfo.GetPrivateKeyBytes(), AsnEncodingRules.BER).ReadOctetString());
				ImportEd25519(ed);
				break;
			default:
				throw new CryptographicException("Unsupported private key algorithm " + oid + ".");
		}
	}

	public PublicKeyInfo GetPublicKeyInfo()
	{
		if (_key != null)
			return new PublicKeyInfo(_key.ExportSubjectPublicKeyInfo());
		if (_ed25519 != null)
			return new PublicKeyInfo(Ed25519.Oid, null, _ed25519.GetPublicKey());
		throw new CryptographicException("No key to export.");
	}

	public PrivateKeyInfo GetPrivateKeyInfo()
	{
		if (_key != null)
			return new PrivateKeyInfo(_key.ExportPkcs8PrivateKey());
		if (_ed25519 != null && _ed25519.HasPrivateKey)
		{
			var inner = new AsnWriter(AsnEncodingRules.DER);
			inner.WriteOctetString(_ed25519.GetPrivateKey());
			return PrivateKeyInfo.Create(Ed25519.Oid, null, inner.Encode());
		}
		throw new CryptographicException("The private key is not available.");
	}

	// signatures

	/// <summary>
	/// Signs the data with the default hash of the key: SHA-256 (SHA-1 for DSA keys of 1024 bits and
	/// less); Ed25519 signs the data itself. ECDSA and DSA signatures are DER-encoded.
	/// </summary>
	public byte[] Sign(byte[] data) => SignMessage(data, DefaultHash, DSASignatureFormat.Rfc3279DerSequence);

	public bool Verify(byte[] data, byte[] signature) => VerifyMessage(data, signature, DefaultHash, DSASignatureFormat.Rfc3279DerSequence);

	private HashAlgorithmName DefaultHash => _key is DSA && _key.KeySize <= 1024 ? HashAlgorithmName.SHA1 : HashAlgorithmName.SHA256;

	internal byte[] SignMessage(byte[] data, HashAlgorithmName hash, DSASignatureFormat format)
	{
		switch (_key)
		{
			case RSA rsa: return rsa.SignData(data, hash, RSASignaturePadding.Pkcs1);
			case DSA dsa: return dsa.SignData(data, hash, format);
			case ECDsa ec: return ec.SignData(data, hash, format);
		}
		if (_ed25519 != null)
			return _ed25519.SignMessage(data);
		throw new CryptographicException("The key cannot sign.");
	}

	/// <summary>
	/// Signs the data with the hash and the DSA/ECDSA signature encoding the parameters give.
	/// </summary>
	public byte[] SignMessage(byte[] data, SignatureParameters parameters) => SignMessage(data, HashProvider.GetName(parameters.HashAlgorithm), GetSignatureFormat(parameters));

	public bool VerifyMessage(byte[] data, byte[] signature, SignatureParameters parameters) => VerifyMessage(data, signature, HashProvider.GetName(parameters.HashAlgorithm), GetSignatureFormat(parameters));

	private static DSASignatureFormat GetSignatureFormat(SignatureParameters parameters)
		=> parameters.Format == SignatureFormat.Pkcs ? DSASignatureFormat.Rfc3279DerSequence : DSASignatureFormat.IeeeP1363FixedFieldConcatenation;

	/// <summary>
	/// The X.509 signatureAlgorithm of this key with the given hash (RFC 3279, RFC 4055, RFC 5758,
	/// RFC 8410); RSA takes NULL parameters, the others none.
	/// </summary>
	public AlgorithmIdentifier GetSignatureAlgorithm(SignatureHashAlgorithm hashAlgorithm)
	{
		string oid = null;
		switch (_algorithm)
		{
			case AsymmetricKeyAlgorithmId.RSA:
				switch (hashAlgorithm)
				{
					case SignatureHashAlgorithm.MD5: oid = "1.2.840.113549.1.1.4"; break;
					case SignatureHashAlgorithm.SHA1: oid = "1.2.840.113549.1.1.5"; break;
					case SignatureHashAlgorithm.SHA256: oid = "1.2.840.113549.1.1.11"; break;
					case SignatureHashAlgorithm.SHA384: oid = "1.2.840.113549.1.1.12"; break;
					case SignatureHashAlgorithm.SHA512: oid = "1.2.840.113549.1.1.13"; break;
				}
				if (oid != null)
					return new AlgorithmIdentifier(oid, new byte[] { 0x05, 0x00 });
				break;
			case AsymmetricKeyAlgorithmId.DSA:
				switch (hashAlgorithm)
				{
					case SignatureHashAlgorithm.SHA1: oid = "1.2.840.10040.4.3"; break;
					case SignatureHashAlgorithm.SHA256: oid = "2.16.840.1.101.3.4.3.2"; break;
				}
				break;
			case AsymmetricKeyAlgorithmId.ECDsa:
				switch (hashAlgorithm)
				{
					case SignatureHashAlgorithm.SHA1: oid = "1.2.840.10045.4.1"; break;
					case SignatureHashAlgorithm.SHA256: oid = "1.2.840.10045.4.3.2"; break;
					case SignatureHashAlgorithm.SHA384: oid = "1.2.840.10045.4.3.3"; break;
					case SignatureHashAlgorithm.SHA512: oid = "1.2.840.10045.4.3.4"; break;
				}
				break;
		}
		if (oid == null)
			throw new CryptographicException("Unsupported signature algorithm: " + _algorithm + " with " + hashAlgorithm + ".");
		return new AlgorithmIdentifier(oid, null);
	}

	/// <summary>
	/// A provider over the given RSA, DSA or ECDSA key; unless it owns the key, disposing the
	/// provider leaves the key to the caller.
	/// </summary>
	public static CryptoProvider Wrap(AsymmetricAlgorithm key, bool ownsKey)
	{
		if (key == null) throw new ArgumentNullException(nameof(key));
		var provider = new CryptoProvider();
		switch (key)
		{
			case RSA rsa: provider.ImportKey(rsa, AsymmetricKeyAlgorithmId.RSA, null); break;
			case DSA dsa: provider.ImportKey(dsa, AsymmetricKeyAlgorithmId.DSA, null); break;
			case ECDsa ec: provider.ImportKey(ec, AsymmetricKeyAlgorithmId.ECDsa, GetCurveOid(ec.ExportParameters(false).Curve)); break;
			default: throw new CryptographicException("Unsupported key algorithm " + key.GetType().Name + ".");
		}
		provider._keyNotOwned = !ownsKey;
		return provider;
	}

	internal bool VerifyMessage(byte[] data, byte[] signature, HashAlgorithmName hash, DSASignatureFormat format)
	{
		try
		{
			switch (_key)
			{
				case RSA rsa: return rsa.VerifyData(data, signature, hash, RSASignaturePadding.Pkcs1);
				case DSA dsa: return dsa.VerifyData(data, signature, hash, format);
				case ECDsa ec: return ec.VerifyData(data, signature, hash, format);
			}
		}
		catch (CryptographicException)
		{
			return false;
		}
		if (_ed25519 != null)
			return _ed25519.VerifyMessage(data, signature);
		throw new CryptographicException("The key cannot verify signatures.");
	}

	// key agreement (ECDH and Curve25519)

	/// <summary>
	/// The public value of an ECDH key: the uncompressed point (0x04, X, Y) for NIST curves, the
	/// 32 bytes for Curve25519.
	/// </summary>
	public byte[] GetPublicKey()
	{
		if (_curve25519 != null)
			return _curve25519.GetPublicKey();
		if (_dh.P != null)
			return PadToPrimeLength(_dh.Y);
		if (_key is ECDiffieHellman ecdh)
			return EncodePoint(ecdh.ExportParameters(false).Q);
		if (_key is ECDsa ecdsa)
			return EncodePoint(ecdsa.ExportParameters(false).Q);
		throw new CryptographicException("The key has no public point.");
	}

	/// <summary>
	/// The shared secret with the other party's public value: the X coordinate for NIST curves, the
	/// X25519 result for Curve25519 (both unsigned big-endian / as defined by the curve).
	/// </summary>
	public byte[] ComputeSecret(byte[] otherPublicKey)
	{
		if (_curve25519 != null)
			return _curve25519.ComputeSecret(otherPublicKey);
		if (_key is ECDiffieHellman ecdh)
		{
			var p = ecdh.ExportParameters(false);
			var other = new ECParameters { Curve = p.Curve, Q = DecodePoint(otherPublicKey, p.Q.X.Length) };
			using (var otherKey = ECDiffieHellman.Create(other))
				return ecdh.DeriveRawSecretAgreement(otherKey.PublicKey);
		}
		if (_dh.P != null)
			return DeriveSharedSecret(otherPublicKey);
		throw new CryptographicException("The key cannot agree a secret.");
	}

	internal static byte[] EncodePoint(ECPoint q)
	{
		var result = new byte[1 + q.X.Length + q.Y.Length];
		result[0] = 4;
		Buffer.BlockCopy(q.X, 0, result, 1, q.X.Length);
		Buffer.BlockCopy(q.Y, 0, result, 1 + q.X.Length, q.Y.Length);
		return result;
	}

	internal static ECPoint DecodePoint(byte[] point, int fieldLength)
	{
		if (point == null || point.Length != 1 + 2 * fieldLength || point[0] != 4)
			throw new CryptographicException("Invalid or unsupported elliptic curve point.");
		var x = new byte[fieldLength];
		var y = new byte[fieldLength];
		Buffer.BlockCopy(point, 1, x, 0, fieldLength);
		Buffer.BlockCopy(point, 1 + fieldLength, y, 0, fieldLength);
		return new ECPoint { X = x, Y = y };
	}

	// Diffie-Hellman

	/// <summary>
	/// Takes the group (P, G) and makes a fresh private value X and public value Y = G^X mod P.
	/// </summary>
	public void ImportParameters(DiffieHellmanParameters parameters)
	{
		Reset();
		_algorithm = AsymmetricKeyAlgorithmId.DiffieHellman;
		var p = new BigInteger(parameters.P, true, true);
		var g = new BigInteger(parameters.G, true, true);
		BigInteger x;
		if (parameters.X != null)
		{
			x = new BigInteger(parameters.X, true, true);
		}
		else
		{
			// a private exponent of twice the security strength, at least 256 bits, below P - 1
			int bits = (int)Math.Min(Math.Max(256, p.GetBitLength() / 4), p.GetBitLength() - 2);
			var buffer = new byte[(bits + 7) / 8];
			do
			{
				RandomNumberGenerator.Fill(buffer);
				x = new BigInteger(buffer, true, true);
			}
			while (x < 2);
		}
		var y = BigInteger.ModPow(g, x, p);
		_dh = new DiffieHellmanParameters
		{
			P = parameters.P,
			G = parameters.G,
			X = x.ToByteArray(true, true),
			Y = y.ToByteArray(true, true),
		};
	}

	public void GenerateDhKey(DiffieHellmanParameters parameters) => ImportParameters(parameters);

	public AsymmetricKeyAlgorithmId AlgorithmId => _algorithm;

	/// <summary>
	/// A value of the group left-padded with zeros to the length of the prime (as TLS 1.3 sends
	/// the public value and uses the shared secret, RFC 8446 sections 4.2.8.1 and 7.4.1).
	/// </summary>
	internal byte[] PadToPrimeLength(byte[] value)
	{
		var padded = new byte[Math.Max(_dh.P.Length, value.Length)];
		value.CopyTo(padded, padded.Length - value.Length);
		return padded;
	}

	public DiffieHellmanParameters ExportParameters(bool includePrivateParameters)
	{
		var result = _dh;
		if (!includePrivateParameters) result.X = null;
		return result;
	}

	/// <summary>The public value Y (unsigned big-endian).</summary>
	public byte[] ExportPublicValue() => (byte[])_dh.Y.Clone();

	/// <summary>
	/// K = Y'^X mod P for the other party's public value Y' (unsigned big-endian); Y' must lie in
	/// 2 .. P-2.
	/// </summary>
	public byte[] DeriveSharedSecret(byte[] otherPublicValue)
	{
		var p = new BigInteger(_dh.P, true, true);
		var other = new BigInteger(otherPublicValue, true, true);
		if (other <= 1 || other >= p - 1)
			throw new CryptographicException("Invalid Diffie-Hellman public value.");
		return BigInteger.ModPow(other, new BigInteger(_dh.X, true, true), p).ToByteArray(true, true);
	}

	/// <summary>
	/// The well-known MODP groups by number (RFC 2409 group 2, RFC 3526 groups 14 to 18).
	/// </summary>
	public static DiffieHellmanParameters GetGroupParameters(int group) => ModpGroups.Get(group);

	/// <summary>The MODP group of the given prime size in bits.</summary>
	public static DiffieHellmanParameters GetGroupParametersBySize(int keySize) => ModpGroups.GetBySize(keySize);

	private void Reset()
	{
		if (!_keyNotOwned)
			_key?.Dispose();
		_keyNotOwned = false;
		_key = null;
		_ed25519 = null;
		_curve25519 = null;
		_dh = default(DiffieHellmanParameters);
		_curve = null;
	}

	public void Dispose()
	{
		Reset();
	}
}
