/*
 * Converts DSAParameters to and from the version-1 DSA key blob. The layout is magic, P length,
 * counter, a 20-byte seed and a 20-byte Q, then P, G and Y at the P length, with a 20-byte X in
 * private blobs. The four interface methods wrap ReadKeyBlob and WriteKeyBlob. Writing first runs
 * the shared checks in DsaKeyBlobValidator, and reading lets the validator consume and check the
 * magic before the other fields are read in order.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

using Rebex.Security.Cryptography.Pkcs;

internal class DsaKeyBlobConverter : IKeyBlobConverter, IKeyInfoPackager, IKeyInfoFormat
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

		int keyLength = parameters.P.Length;

		// header + P + G + Y
		int size = Marshal.SizeOf(typeof(BCryptNative.DsaKeyBlobHeader)) + parameters.P.Length + parameters.G.Length + keyLength;

		// X is counted as a fixed 20 bytes, the same width ReadKeyBlob uses for X.
		if (privateKey)
			size += 20; // X

		byte[] blob = new byte[size];
		BigEndianWriter writer = new BigEndianWriter(blob);

		int magic = (privateKey) ?
			0x56505344 : //private
			0x42505344; //public

		writer.WriteDWord(magic); //magic

		writer.WriteDWord(parameters.P.Length); //length of P

		// counter + seed
		if (parameters.Counter <= 0 || parameters.Seed == null)
		{
			// Without a positive counter and a seed, 24 bytes of 0xFF fill the 4-byte counter and
			// 20-byte seed slots, so Q still lands at the same offset.
			writer.WriteRepeated(255, 24);
		}
		else
		{
			writer.WriteDWord(parameters.Counter);
			writer.WriteBytes(parameters.Seed);
		}

		writer.WriteBytes(parameters.Q);
		writer.WriteBytes(parameters.P);
		writer.WriteBytes(parameters.G);

		if (privateKey)
		{
			// In a private blob the Y slot is written with the public value Y (left as filler when
			// Y is not given), followed by X.
			if (parameters.Y != null)
				writer.WriteBytes(parameters.Y);
			else
				writer.Advance(keyLength);
			writer.WriteBytes(parameters.X);
		}
		else
		{
			writer.WriteBytes(parameters.Y);
		}

		return blob;
	}

	/// <summary>
	/// Seed, Q and X are read at a fixed 20 bytes, while P, G and Y use the length from the header.
	/// Y is read for private blobs too because X follows it.
	/// </summary>
	private DSAParameters ReadKeyBlob(byte[] keyBlob, bool privateKey)
	{
		if (keyBlob == null) throw new ArgumentNullException("keyBlob");

		DSAParameters dsap = new DSAParameters();

		BigEndianWriter reader = new BigEndianWriter(keyBlob);

		// The validator reads the magic from the same cursor, so it must run before the length
		// DWORD is read.
		DsaKeyBlobValidator.ValidateDsaKeyBlobHeader(reader, privateKey); //magic

		int keyLength = reader.ReadDWord(); //length of P
		int counter = reader.ReadDWord(); //counter

		//seed
		byte[] seed = reader.ReadBytes(20);

		//Q
		byte[] Q = reader.ReadBytes(20);

		//P
		byte[] P = reader.ReadBytes(keyLength);

		//G
		byte[] G = reader.ReadBytes(keyLength);

		//Y
		byte[] Y = reader.ReadBytes(keyLength);

		//X
		byte[] X = privateKey ? reader.ReadBytes(20) : null;

		dsap.Counter = counter;
		dsap.Seed = seed;
		dsap.P = P;
		dsap.Q = Q;
		dsap.G = G;
		dsap.Y = Y;

		if (privateKey)
			dsap.X = X;

		return dsap;
	}
}
