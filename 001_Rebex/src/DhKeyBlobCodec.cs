/*
 * Converts Diffie-Hellman parameters to and from a BCrypt-style key blob. The blob is a magic
 * DWORD and a key-length DWORD, followed by P, G, Y and optionally X, each in key-length bytes.
 * The three public import helpers all go through ParseKeyBlob, which strips leading zeros from
 * every field it reads. ExportDhKeyBlob validates the parameters and has NormalizeParameters bring
 * G, Y and X to the byte length of P. It then sizes and fills the blob in one pass. On the parse
 * path a BigEndianWriter instance serves as the reader.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

internal class DhKeyBlobCodec : IKeyBlobConverter, IKeyInfoPackager, IKeyInfoFormat
{
	private const string ExpectedPrivateKeyMessage = "Expected BCRYPT_DH_KEYBLOB with private key.";
	private const string ExpectedPublicKeyMessage = "Expected BCRYPT_DH_KEYBLOB with public key.";
	private const string InvalidParametersMessage = "Invalid Diffie-Hellman parameters.";

	public PrivateKeyInfo DecodePrivateKey(byte[] keyBlob)
	{
		// UNSUPPORTED
		throw new NotSupportedException();
	}

	public byte[] EncodePrivateKey(PrivateKeyInfo privateKeyInfo)
	{
		// UNSUPPORTED
		throw new NotSupportedException();
	}

	public PublicKeyInfo DecodePublicKey(byte[] keyBlob)
	{
		// UNSUPPORTED
		throw new NotSupportedException();
	}

	public byte[] EncodePublicKey(PublicKeyInfo publicKeyInfo)
	{
		// UNSUPPORTED
		throw new NotSupportedException();
	}

	/// <summary>
	/// Fields are read strictly in sequence from one cursor. The privateKey flag picks which magic
	/// is accepted and whether a trailing X is read after Y.
	/// </summary>
	private static DiffieHellmanParameters ParseKeyBlob(byte[] keyBlob, bool privateKey)
	{
		if (keyBlob == null) throw new ArgumentNullException("keyBlob");

		BigEndianWriter reader = new BigEndianWriter(keyBlob);

		// magic
		int magic = reader.ReadDWord();

		if (privateKey && magic != 0x56504844) // BCRYPT_DH_PRIVATE_MAGIC
			throw new CryptographicException(ExpectedPrivateKeyMessage);

		if (!privateKey && magic != 0x42504844) // BCRYPT_DH_PUBLIC_MAGIC
			throw new CryptographicException(ExpectedPublicKeyMessage);

		// key length
		int keyLength = reader.ReadDWord();

		// All values share the single key-length field, so a length of 256 reads 768 bytes after
		// the two header DWORDs.
		byte[] modulus = reader.ReadBytes(keyLength);
		byte[] generator = reader.ReadBytes(keyLength);
		byte[] publicValue = reader.ReadBytes(keyLength);

		// Trimming undoes the left-padding that export applies, so a stored generator of 0x00 0x02
		// comes back as the single byte 0x02.
		modulus = ArrayCopier.TrimLeadingZeros(modulus);
		generator = ArrayCopier.TrimLeadingZeros(generator);
		publicValue = ArrayCopier.TrimLeadingZeros(publicValue);

		DiffieHellmanParameters parameters = new DiffieHellmanParameters();
		parameters.P = modulus;
		parameters.G = generator;
		parameters.Y = publicValue;

		if (privateKey)
		{
			byte[] privateValue = reader.ReadBytes(keyLength);
			privateValue = ArrayCopier.TrimLeadingZeros(privateValue);
			parameters.X = privateValue;
		}

		return parameters;
	}

	public static DiffieHellmanParameters ImportDhPublicKeyBlob(byte[] keyBlob)
	{
		return ParseKeyBlob(keyBlob, false);
	}

	public static DiffieHellmanParameters ImportDhPrivateKeyBlob(byte[] keyBlob)
	{
		return ParseKeyBlob(keyBlob, true);
	}

	public static byte[] GetDhPublicValue(byte[] keyBlob)
	{
		return ParseKeyBlob(keyBlob, false).Y;
	}

	/// <summary>
	/// A true includePrivate selects the private magic whatever includePublic is. Public alone
	/// selects the public magic, and neither flag selects a third, parameters-only layout holding
	/// just P and G.
	/// </summary>
	public static byte[] ExportDhKeyBlob(DiffieHellmanParameters parameters, bool includePrivate, bool includePublic)
	{
		if (includePublic && (parameters.Y == null || parameters.Y.Length == 0) || parameters.G == null || parameters.P == null)
			throw new CryptographicException(InvalidParametersMessage);

		if (includePrivate && (parameters.X == null || parameters.X.Length == 0))
			throw new CryptographicException(InvalidParametersMessage);

		// align all values to the length of P
		NormalizeParameters(ref parameters, includePrivate, includePublic);

		// get key length from P
		int keyLength = parameters.P.Length;

		// header + P + G (+ Y) (+ X)
		bool parametersOnly = !includePrivate && !includePublic;

		int size = (parametersOnly) ?
			Marshal.SizeOf(typeof(BCryptNative.DhKeyBlobHeader)) :
			Marshal.SizeOf(typeof(BCryptNative.DhPublicKeyBlobHeader));

		// P and G are always present, so a 256-byte P with both flags set adds 4 × 256 = 1024
		// bytes to the header size.
		size += keyLength + keyLength;

		if (includePublic)
			size += keyLength;

		if (includePrivate)
			size += keyLength;

		byte[] blob = new byte[size];
		BigEndianWriter writer = new BigEndianWriter(blob);

		// write key blob
		int magic = (includePrivate) ?
			0x56504844 : (includePublic) ?
			0x42504844 : 0x4D504844;

		// Only the parameters-only layout starts with the total blob size, written before the
		// magic, which shifts every later field by one DWORD.
		if (parametersOnly)
			writer.WriteDWord(size);

		writer.WriteDWord(magic);
		writer.WriteDWord(keyLength);

		writer.WriteBytes(parameters.P);
		writer.WriteBytes(parameters.G);

		if (includePublic)
			writer.WriteBytes(parameters.Y);

		if (includePrivate)
			writer.WriteBytes(parameters.X);

		return blob;
	}

	/// <summary>
	/// P is trimmed first because its length becomes the target width for the rest. A longer value
	/// is trimmed and a shorter one is left-padded, so a one-byte G of 0x02 with a 256-byte P
	/// becomes 255 zero bytes and then 0x02.
	/// </summary>
	private static void NormalizeParameters(ref DiffieHellmanParameters parameters, bool includePrivate, bool includePublic)
	{
		// no leading zeroes for P
		parameters.P = ArrayCopier.TrimLeadingZeros(parameters.P);

		int keyLength = parameters.P.Length;

		// remove leading zeroes from G
		if (parameters.G.Length > keyLength)
			parameters.G = ArrayCopier.TrimLeadingZeros(parameters.G);

		// prepend leading zeroes
		if (parameters.G.Length < keyLength)
			parameters.G = ArrayCopier.PadLeft(parameters.G, keyLength);

		if (includePrivate)
		{
			// remove leading zeroes from X
			if (parameters.X.Length > keyLength)
				parameters.X = ArrayCopier.TrimLeadingZeros(parameters.X);

			// prepend leading zeroes
			if (parameters.X.Length < keyLength)
				parameters.X = ArrayCopier.PadLeft(parameters.X, keyLength);
		}

		if (includePublic)
		{
			// remove leading zeroes from Y
			if (parameters.Y.Length > keyLength)
				parameters.Y = ArrayCopier.TrimLeadingZeros(parameters.Y);

			// prepend leading zeroes
			if (parameters.Y.Length < keyLength)
				parameters.Y = ArrayCopier.PadLeft(parameters.Y, keyLength);
		}
	}
}
