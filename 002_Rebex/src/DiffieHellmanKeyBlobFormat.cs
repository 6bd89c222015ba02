using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// CNG key blob format for Diffie-Hellman keys that does not contain
/// any domain algorithms.
/// </summary>
/// <threadsafety static="true" instance="true" />
internal class DiffieHellmanKeyBlobFormat : IBlobKeyFormat, IPrivateKeyCodec, IPublicKeyCodec
{
	private const string PrivateKeyExpectedMessage = "Expected BCRYPT_DH_KEYBLOB with private key.";

	private const string PublicKeyExpectedMessage = "Expected BCRYPT_DH_KEYBLOB with public key.";

	private const string InvalidParametersMessage = "Invalid Diffie-Hellman parameters.";

	/// <summary>
	/// Not supported.
	/// </summary>
	/// <param name="keyBlob">Expected BCRYPT_DH_KEYBLOB with private key.</param>
	/// <returns><see cref="T:Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo" /> object.</returns>
	/// <exception cref="T:System.NotSupportedException">Conversion is not supported.</exception>
	public PrivateKeyInfo DecodePrivateKey(byte[] keyBlob)
	{
		// Only the static Parse and Export helpers work with DH blobs; the codec interface members
		// all throw.
		throw new NotSupportedException();
	}

	/// <summary>
	/// Not supported.
	/// </summary>
	/// <param name="privateKeyInfo">The <see cref="T:Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo" />.</param>
	/// <returns>Expected BCRYPT_DH_KEYBLOB with private key.</returns>
	/// <exception cref="T:System.NotSupportedException">Conversion is not supported.</exception>
	public byte[] EncodePrivateKey(PrivateKeyInfo privateKeyInfo) => throw new System.NotSupportedException();

	/// <summary>
	/// Not supported.
	/// </summary>
	/// <param name="keyBlob">BCRYPT_DH_KEYBLOB with public key.</param>
	/// <returns><see cref="T:Rebex.Security.Cryptography.Pkcs.PublicKeyInfo" /> object</returns>
	/// <exception cref="T:System.NotSupportedException">Conversion is not supported.</exception>
	public PublicKeyInfo DecodePublicKey(byte[] keyBlob)
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Not supported.
	/// </summary>
	/// <param name="publicKeyInfo">The <see cref="T:Rebex.Security.Cryptography.Pkcs.PublicKeyInfo" /> object.</param>
	/// <returns>BCRYPT_DH_KEYBLOB with public key.</returns>
	/// <exception cref="T:System.NotSupportedException">Conversion is not supported.</exception>
	public byte[] EncodePublicKey(PublicKeyInfo publicKeyInfo) => throw new System.NotSupportedException();

	/// <summary>
	/// Load DH parameters from a BCRYPT_DH_KEYBLOB blob with a public key.
	/// </summary>
	/// <param name="keyBlob">The DH blob containing public parameters.</param>
	/// <returns>Domain parameters that can be used with .NET apps.</returns>
	public static DiffieHellmanParameters ParsePublicParameters(byte[] keyBlob) => ParseBlob(keyBlob, false);

	/// <summary>
	/// Load DH parameters from a BCRYPT_DH_KEYBLOB blob with a private key.
	/// </summary>
	/// <param name="keyBlob">The DH blob containing public and private parameters.</param>
	/// <returns>Domain parameters that can be used with .NET apps.</returns>
	public static DiffieHellmanParameters ParsePrivateParameters(byte[] keyBlob) => ParseBlob(keyBlob, true);

	/// <summary>
	/// Load public parameters from BCRYPT_DH_KEYBLOB.
	/// </summary>
	/// <param name="keyBlob">The DH public key parameters in BCRYPT_DH_KEYBLOB format.</param>
	/// <returns>Public key bytes.</returns>
	public static byte[] ParsePublicValue(byte[] keyBlob) => ParseBlob(keyBlob, false).Y;

	/// <summary>
	/// Load DH parameters from a BCRYPT_DH_KEYBLOB blob.
	/// </summary>
	/// <param name="keyBlob">The DH blob containing public and optional private parameters</param>
	/// <param name="includePrivate">Indicated whether the blob contains private information and should be decoded.</param>
	/// <returns>Domain parameters that can be used with .NET apps</returns>
	private static DiffieHellmanParameters ParseBlob(byte[] keyBlob, bool includePrivate)
	{
		if (keyBlob == null)
		{
			throw new ArgumentNullException("keyBlob");
		}
		// One cursor type is used for both reading and writing; each read here advances it in blob
		// order, so the field sequence below must match the native layout.
		PacketWriter reader = new PacketWriter(keyBlob);
		int magic = reader.muk();
		// The magic value decides whether the blob is private or public, and a blob of the wrong
		// kind is rejected instead of being misread.
		if (includePrivate && magic != 1448101956)
		{
			throw new CryptographicException(PrivateKeyExpectedMessage);
		}
		if (!includePrivate && magic != 1112557636)
		{
			throw new CryptographicException(PublicKeyExpectedMessage);
		}
		// The single length field sizes every value that follows. P, G, Y and, for private blobs,
		// X are each exactly this many bytes.
		int keyLength = reader.muk();
		byte[] p = reader.vut(keyLength);
		byte[] g = reader.vut(keyLength);
		byte[] y = reader.vut(keyLength);
		// Values are stored padded to the key length, so they are trimmed before being handed to
		// .NET parameters.
		p = BufferUtil.dbv(p);
		g = BufferUtil.dbv(g);
		y = BufferUtil.dbv(y);
		DiffieHellmanParameters parameters = default(DiffieHellmanParameters);
		parameters.P = p;
		parameters.G = g;
		parameters.Y = y;
		if (includePrivate)
		{
			// X comes after Y in a private blob, so it can only be read once Y has been consumed.
			byte[] x = reader.vut(keyLength);
			x = BufferUtil.dbv(x);
			parameters.X = x;
		}
		return parameters;
	}

	/// <summary>
	/// Create a BCRYPT_DH_KEYBLOB from the parameters.
	/// </summary>
	/// <param name="parameters">Native domain paramters</param>
	/// <param name="includePrivate">Indicates whether the blob will include the private parameter.</param>
	/// <param name="includePublic">Indicates whether the blob will include the public parameter.</param>
	/// <returns>BCRYPT_DH_KEYBLOB</returns>
	public static byte[] ExportBlob(DiffieHellmanParameters parameters, bool includePrivate, bool includePublic)
	{
		// With neither a public nor a private part, the blob carries only domain parameters and
		// takes the parameters-only header and magic.
		bool parametersOnly = !includePrivate && !includePublic;
		if (includePublic && (parameters.Y == null || parameters.Y.Length == 0))
		{
			throw new CryptographicException(InvalidParametersMessage);
		}
		if (parameters.G == null || parameters.P == null)
		{
			throw new CryptographicException(InvalidParametersMessage);
		}
		if (includePrivate && (parameters.X == null || parameters.X.Length == 0))
		{
			throw new CryptographicException(InvalidParametersMessage);
		}
		// Normalization must run before the size is computed, because trimming P can change the
		// key length that every field is padded to.
		NormalizeParameters(ref parameters, includePrivate, includePublic);
		int keyLength = parameters.P.Length;
		int size;
		if (parametersOnly)
		{
			// A parameters-only blob starts with an extra total-size field, which is why it uses a
			// larger header structure than the key header.
			size = Marshal.SizeOf(typeof(BCryptInterop.BufferDescriptor));
		}
		else
		{
			size = Marshal.SizeOf(typeof(BCryptInterop.KeyHeaderPair));
		}
		// P and G are always present. Y and X each add one more key-length field when they are
		// included.
		size += keyLength + keyLength;
		if (includePublic)
		{
			size += keyLength;
		}
		if (includePrivate)
		{
			size += keyLength;
		}
		byte[] blob = new byte[size];
		PacketWriter writer = new PacketWriter(blob);
		int magic;
		// Private takes precedence, so a private export always carries the private magic even when
		// the public value is also written.
		if (includePrivate)
		{
			magic = 1448101956;
		}
		else
		{
			if (includePublic)
			{
				magic = 1112557636;
			}
			else
			{
				magic = 1297107012;
			}
		}
		if (parametersOnly)
		{
			// The size written here must be the full blob length computed above, header included.
			writer.mua(size);
		}
		writer.mua(magic);
		writer.mua(keyLength);
		writer.muc(parameters.P);
		writer.muc(parameters.G);
		if (includePublic)
		{
			writer.muc(parameters.Y);
		}
		if (includePrivate)
		{
			writer.muc(parameters.X);
		}
		return blob;
	}

	/// <summary>
	/// Trims and pads the parameters to the length of the prime.
	/// </summary>
	/// <param name="parameters">The parameters to fix</param>
	/// <param name="includePrivate">Indicates whether the private parameter should be fixed.</param>
	/// <param name="includePublic">Indicates whether the public parameter should be fixed.</param>
	private static void NormalizeParameters(ref DiffieHellmanParameters parameters, bool includePrivate, bool includePublic)
	{
		// P is trimmed first because its length becomes the fixed width for G, Y and X.
		parameters.P = BufferUtil.dbv(parameters.P);
		int keyLength = parameters.P.Length;
		// Each value is first trimmed if it is longer and then padded to the key length. A value
		// that stays longer after trimming is left as it is.
		if (parameters.G.Length > keyLength)
		{
			parameters.G = BufferUtil.dbv(parameters.G);
		}
		if (parameters.G.Length < keyLength)
		{
			parameters.G = BufferUtil.dbz(parameters.G, keyLength);
		}
		if (includePrivate)
		{
			if (parameters.X.Length > keyLength)
			{
				parameters.X = BufferUtil.dbv(parameters.X);
			}
			if (parameters.X.Length < keyLength)
			{
				parameters.X = BufferUtil.dbz(parameters.X, keyLength);
			}
		}
		if (!includePublic)
		{
			return;
		}
		if (parameters.Y.Length > keyLength)
		{
			parameters.Y = BufferUtil.dbv(parameters.Y);
		}
		if (parameters.Y.Length >= keyLength)
		{
			return;
		}
		parameters.Y = BufferUtil.dbz(parameters.Y, keyLength);
	}
}
