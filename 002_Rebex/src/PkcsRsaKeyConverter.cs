/*
 * Converts RSA keys between Rebex PKCS key-info objects and BCrypt RSA key blobs. Encoding takes
 * RSAParameters from the key info and checks that the needed fields are present. It then writes a
 * six-integer header: the magic value, the bit length, and the byte lengths of the exponent, the
 * modulus and the two primes. The exponent and modulus follow, and for private keys, P and Q come
 * after them. Decoding reads the same header with a PacketWriter, checks the magic value for the
 * expected kind, and slices out each field by the header lengths.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>在 PKCS 密钥信息与 BCRYPT_RSAKEY_BLOB 之间转换 RSA 密钥</summary>
internal class PkcsRsaKeyConverter : IBlobKeyFormat, IPrivateKeyCodec, IPublicKeyCodec
{
	/// <summary>
	/// Shared by both parameter checks, so a missing public part and a missing private part produce
	/// the same message.
	/// </summary>
	private const string InvalidRsaParametersMessage = "Invalid rsa parameters.";
	private const string ExpectedPrivateBlobMessage = "Expected (full) BCRYPT_RSAKEY_BLOB with private key.";
	private const string ExpectedPublicBlobMessage = "Expected BCRYPT_RSAKEY_BLOB with public key.";

	public Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo DecodePrivateKey(byte[] keyBlob)
	{
		return new Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo(DecodeKeyBlob(keyBlob, true));
	}

	public byte[] EncodePrivateKey(Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo privateKeyInfo)
	{
		if (privateKeyInfo == null) throw new ArgumentNullException("privateKeyInfo");

		// Only Exponent, Modulus, P and Q from these parameters end up in the blob.
		RSAParameters parameters = privateKeyInfo.GetRSAParameters();
		return EncodeKeyBlob(ref parameters, true);
	}

	public Rebex.Security.Cryptography.Pkcs.PublicKeyInfo DecodePublicKey(byte[] keyBlob)
	{
		return new Rebex.Security.Cryptography.Pkcs.PublicKeyInfo(DecodeKeyBlob(keyBlob, false));
	}

	public byte[] EncodePublicKey(Rebex.Security.Cryptography.Pkcs.PublicKeyInfo publicKeyInfo)
	{
		if (publicKeyInfo == null) throw new ArgumentNullException("publicKeyInfo");

		RSAParameters parameters = publicKeyInfo.GetRSAParameters();
		return EncodeKeyBlob(ref parameters, false);
	}

	private byte[] EncodeKeyBlob(ref RSAParameters parameters, bool includePrivate)
	{
		ValidatePublicParameters(ref parameters);
		if (includePrivate) ValidatePrivateParameters(ref parameters);

		// The header size comes from the SixIntRecord struct, plus the byte length of each field.
		// For example, with a 3-byte exponent, a 256-byte modulus and two 128-byte primes, the
		// size is the header plus 515 bytes.
		int num = Marshal.SizeOf(typeof(BCryptInterop.SixIntRecord)) + parameters.Exponent.Length + parameters.Modulus.Length;
		if (includePrivate)
		{
			num += parameters.P.Length + parameters.Q.Length;
		}
		byte[] array = new byte[num];
		var writer = new PacketWriter(array);
		var magic = (includePrivate) ? 843141970 : 826364754;  // BCRYPT_RSAPRIVATE_MAGIC, BCRYPT_RSAPUBLIC_MAGIC
		writer.WriteInt32(magic);
		// The bit length comes from the modulus byte count, so a 256-byte modulus gives 2048.
		var bitLength = parameters.Modulus.Length * 8;
		writer.WriteInt32(bitLength);
		writer.WriteInt32(parameters.Exponent.Length);
		writer.WriteInt32(parameters.Modulus.Length);
		// Public blobs record both prime lengths as 0.
		writer.WriteInt32((includePrivate) ? parameters.P.Length : 0);
		writer.WriteInt32((includePrivate) ? parameters.Q.Length : 0);
		writer.WriteBytes(parameters.Exponent);
		writer.WriteBytes(parameters.Modulus);
		if (includePrivate)
		{
			writer.WriteBytes(parameters.P);
			writer.WriteBytes(parameters.Q);
		}
		return array;
	}

	/// <summary> 验证参数中公钥的存在性 </summary>
	private static void ValidatePublicParameters(ref RSAParameters parameters)
	{
		// Only presence is checked; lengths and values are not.
		if (parameters.Exponent == null || parameters.Modulus == null)
		{
			throw new CryptographicException(InvalidRsaParametersMessage);
		}
	}

	/// <summary> 验证参数中私钥的存在性 </summary>
	private static void ValidatePrivateParameters(ref RSAParameters parameters)
	{
		if (parameters.P == null || parameters.Q == null)
		{
			throw new CryptographicException(InvalidRsaParametersMessage);
		}
	}

	private RSAParameters DecodeKeyBlob(byte[] keyBlob, bool includePrivate)
	{
		if (keyBlob == null) throw new ArgumentNullException("keyBlob");

		RSAParameters parameters = default;

		// Here PacketWriter acts as a sequential reader, so the read order below must follow the
		// blob layout exactly.
		var reader = new PacketWriter(keyBlob);
		CheckMagic(reader, includePrivate);
		// Skips the bit length field; every field size comes from the four lengths that follow it.
		reader.ReadInt32();
		int exponentLength = reader.ReadInt32();
		int modulusLength = reader.ReadInt32();
		int prime1Length = reader.ReadInt32();
		int prime2Length = reader.ReadInt32();
		parameters.Exponent = reader.ReadBytes(exponentLength);
		parameters.Modulus = reader.ReadBytes(modulusLength);
		// Public decoding stops after the modulus, and any remaining bytes are ignored.
		if (!includePrivate) return parameters;

		parameters.P = reader.ReadBytes(prime1Length);
		parameters.Q = reader.ReadBytes(prime2Length);
		// After the primes come DP, DQ and InverseQ, sized by the prime lengths as written. D
		// follows them and is sized by the modulus length.
		parameters.DP = reader.ReadBytes(prime1Length);
		parameters.DQ = reader.ReadBytes(prime2Length);
		parameters.InverseQ = reader.ReadBytes(prime1Length);
		parameters.D = reader.ReadBytes(modulusLength);

		return parameters;
	}

	private void CheckMagic(PacketWriter reader, bool includePrivate)
	{
		// The first int of the blob. Each kind accepts exactly one magic value, and any other
		// value throws a CryptographicException.
		int magic = reader.ReadInt32();
		if (includePrivate && magic != 859919186)
		{
			throw new CryptographicException(ExpectedPrivateBlobMessage);
		}
		if (!includePrivate && magic != 826364754)
		{
			throw new CryptographicException(ExpectedPublicBlobMessage);
		}
	}
}
