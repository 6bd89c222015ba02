/*
 * Converts DSAParameters to and from the version-2 DSA key blob. Its header holds the P length, a
 * hash algorithm chosen from the length of Q, a version, the seed length, the group size and the
 * counter. These are followed by seed, Q, P, G, Y and, for private keys, X. Unlike the version-1
 * converter, the seed, Q and X widths come from the data or the header rather than a fixed 20
 * bytes.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

using Rebex.Security.Cryptography.Pkcs;

internal class DsaV2KeyBlobConverter : IKeyBlobConverter, IKeyInfoPackager, IKeyInfoFormat
{
	public PrivateKeyInfo DecodePrivateKey(byte[] keyBlob)
	{
		return new PrivateKeyInfo(ReadKeyBlob(keyBlob, true));
	}

	public byte[] EncodePrivateKey(PrivateKeyInfo privateKeyInfo)
	{
		if (privateKeyInfo == null) throw new ArgumentNullException("privateKeyInfo");
		var parameters = privateKeyInfo.GetDsaParameters(); //parameters

		return WriteKeyBlob(ref parameters, true);
	}

	public PublicKeyInfo DecodePublicKey(byte[] keyBlob)
	{
		return new PublicKeyInfo(ReadKeyBlob(keyBlob, false));
	}

	public byte[] EncodePublicKey(PublicKeyInfo publicKeyInfo)
	{
		if (publicKeyInfo == null) throw new ArgumentNullException("publicKeyInfo");
		var parameters = publicKeyInfo.GetDsaParameters();

		return WriteKeyBlob(ref parameters, false);
	}

	private byte[] WriteKeyBlob(ref DSAParameters parameters, bool privateKey)
	{
		DsaKeyBlobValidator.ValidateDsaParameters(ref parameters, privateKey);

		if (privateKey)
			DsaKeyBlobValidator.ValidateDsaPrivateKey(ref parameters);

		// groupSize is the byte length of Q. It selects the hash algorithm written to the header
		// and the width of the filler seed, and ReadKeyBlob uses it as the width of X.
		int groupSize = parameters.Q.Length;
		int keyLength = parameters.P.Length;

		// header + seed + Q + P + G + Y
		int size = Marshal.SizeOf(typeof(BCryptNative.DsaV2KeyBlobHeader)) + (
			(parameters.Seed != null && parameters.Counter > 0) ?
			parameters.Seed.Length : groupSize
			) + groupSize + parameters.P.Length + parameters.G.Length + keyLength;

		if (privateKey)
			size += parameters.X.Length;

		byte[] blob = new byte[size];
		BigEndianWriter writer = new BigEndianWriter(blob);

		int magic = (privateKey) ?
			0x32565044 : 0x32425044;

		writer.WriteDWord(magic);    // magic
		writer.WriteDWord(keyLength); // length of P

		// hash algorithm
		BCryptNative.DsaHashAlgorithm hashAlgorithm = NativeCryptoHelpers.ToHashAlgorithm(groupSize);
		writer.WriteDWord((int)hashAlgorithm);

		writer.WriteDWord(1); // version

		// seed + counter
		if (parameters.Counter <= 0 || parameters.Seed == null)
		{
			// With no usable seed, both length fields get groupSize, and groupSize + 4 bytes of
			// 0xFF cover the counter plus a seed of that length. For a 32-byte Q that is 36 filler
			// bytes, matching the groupSize counted into size.
			writer.WriteDWord(groupSize);
			writer.WriteDWord(groupSize);
			writer.WriteRepeated(255, groupSize + 4);
		}
		else
		{
			// The counter is written with a different writer method than the header fields.
			writer.WriteDWord(parameters.Seed.Length);
			writer.WriteDWord(groupSize);
			writer.WriteInt32(parameters.Counter);
			writer.WriteBytes(parameters.Seed);
		}

		// Q (hash)
		writer.WriteBytes(parameters.Q);

		// P G
		writer.WriteBytes(parameters.P);
		writer.WriteBytes(parameters.G);

		if (privateKey)
		{
			// Y (left as filler when not given), then the private X
			if (parameters.Y != null)
				writer.WriteBytes(parameters.Y);
			else
				writer.Advance(keyLength);
			writer.WriteBytes(parameters.X);
		}
		else
		{
			// Y
			writer.WriteBytes(parameters.Y);
		}

		return blob;
	}

	/// <summary>
	/// The header is read back in write order. The hash algorithm and version DWORDs are consumed
	/// and discarded, and the counter is read with ReadInt32 to mirror WriteInt32 on the write
	/// side.
	/// </summary>
	private DSAParameters ReadKeyBlob(byte[] keyBlob, bool privateKey)
	{
		if (keyBlob == null) throw new ArgumentNullException("keyBlob");

		DSAParameters dsap = new DSAParameters();

		BigEndianWriter reader = new BigEndianWriter(keyBlob);

		DsaKeyBlobValidator.ValidateDsaKeyBlobHeader(reader, privateKey); //magic

		int keyLength = reader.ReadDWord(); //length of P

		reader.ReadDWord(); //hash algorithm
		reader.ReadDWord(); //version

		int seedLength = reader.ReadDWord();
		int groupSize = reader.ReadDWord();
		int counter = reader.ReadInt32();

		// Seed and Q widths come from the header fields, and X is read at the Q width, groupSize.
		byte[] seed = reader.ReadBytes(seedLength);
		//Q
		byte[] Q = reader.ReadBytes(groupSize);
		//P
		byte[] P = reader.ReadBytes(keyLength);
		//G
		byte[] G = reader.ReadBytes(keyLength);
		//Y
		byte[] Y = reader.ReadBytes(keyLength);

		//X
		byte[] X = privateKey ? reader.ReadBytes(groupSize) : null;

		// Counter
		dsap.Counter = counter;

		// Seed
		dsap.Seed = seed;

		// P
		dsap.P = P;

		// Q
		dsap.Q = Q;

		// G
		dsap.G = G;

		// Y
		dsap.Y = Y;

		// private
		if (privateKey)
			dsap.X = X;

		return dsap;
	}
}
