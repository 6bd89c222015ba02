/*
 * Reads and writes version 2 DSA key blobs. Their header records the key length, a hash algorithm
 * chosen from the Q size, the seed length and the group size, so the seed, Q and X can vary in
 * length. Encoding validates DSAParameters through DsaKeyBlobValidator, sizes the buffer, writes
 * the header and then Q, P, G, Y and X. ParseBlob reads the same fields back in that order.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// CNG key blob format (version 2) for DSA keys
/// that does not contain any domain algorithms.
/// </summary>
/// <threadsafety static="true" instance="true" />
internal class DsaV2KeyBlobFormat : IBlobKeyFormat, IPrivateKeyCodec, IPublicKeyCodec
{
	public PrivateKeyInfo DecodePrivateKey(byte[] keyBlob)
	{
		return new PrivateKeyInfo(this.ParseBlob(keyBlob, true));
	}

	public byte[] EncodePrivateKey(PrivateKeyInfo privateKeyInfo)
	{
		if (privateKeyInfo == null)
		{
			throw new ArgumentNullException("privateKeyInfo");
		}
		DSAParameters parameters = privateKeyInfo.pfu();
		return this.BuildBlob(ref parameters, true);
	}

	public PublicKeyInfo DecodePublicKey(byte[] keyBlob)
	{
		return new PublicKeyInfo(this.ParseBlob(keyBlob, false));
	}

	public byte[] EncodePublicKey(PublicKeyInfo publicKeyInfo)
	{
		if (publicKeyInfo == null)
		{
			throw new ArgumentNullException("publicKeyInfo");
		}
		DSAParameters parameters = publicKeyInfo.wnm();
		return this.BuildBlob(ref parameters, false);
	}

	private byte[] BuildBlob(ref DSAParameters parameters, bool includePrivate)
	{
		DsaKeyBlobValidator.ValidateParameters(ref parameters, includePrivate);
		if (includePrivate)
		{
			DsaKeyBlobValidator.ValidatePrivateValue(ref parameters);
		}
		int groupSize = parameters.Q.Length;
		int keyLength = parameters.P.Length;
		int headerSize = Marshal.SizeOf(typeof(BCryptInterop.DsaKeyHeader));
		// The seed slot is the seed's length when a seed and a positive counter exist; otherwise
		// it is as long as Q. For a 32-byte Q, 256-byte P and G and no seed, the size is header +
		// 32 + 32 + 256 + 256 + 256.
		int size = headerSize + ((parameters.Seed != null && parameters.Counter > 0) ? parameters.Seed.Length : groupSize) + groupSize + parameters.P.Length + parameters.G.Length + keyLength;
		if (includePrivate)
		{
			size += parameters.X.Length;
		}
		byte[] blob = new byte[size];
		PacketWriter writer = new PacketWriter(blob);
		int magic;
		if (includePrivate)
		{
			magic = 844517444;
		}
		else
		{
			magic = 843206724;
		}
		writer.mua(magic);
		writer.mua(keyLength);
		// The hash algorithm id written into the header depends only on the Q length, through
		// CryptoNativeHelpers.GetHashAlgorithmId.
		BCryptInterop.ChainingModeKind hashAlgorithm = CryptoNativeHelpers.GetHashAlgorithmId(groupSize);
		writer.mua((int)hashAlgorithm);
		writer.mua(1);
		if (parameters.Counter <= 0 || parameters.Seed == null)
		{
			writer.mua(groupSize);
			writer.mua(groupSize);
			// With no usable seed, both length fields are set to the Q size, and the counter and
			// seed are filled with groupSize + 4 bytes of 0xFF.
			writer.mtx(byte.MaxValue, groupSize + 4);
		}
		else
		{
			writer.mua(parameters.Seed.Length);
			writer.mua(groupSize);
			// The counter goes through mtz, not mua like the other header integers, and ParseBlob
			// reads it back with vuz.
			writer.mtz(parameters.Counter);
			writer.muc(parameters.Seed);
		}
		writer.muc(parameters.Q);
		writer.muc(parameters.P);
		writer.muc(parameters.G);
		if (includePrivate)
		{
			// Y (left as filler when not given), then the private X
			if (parameters.Y != null)
				writer.muc(parameters.Y);
			else
				writer.mtw(keyLength);
			writer.muc(parameters.X);
		}
		else
		{
			writer.muc(parameters.Y);
		}
		return blob;
	}

	private DSAParameters ParseBlob(byte[] keyBlob, bool includePrivate)
	{
		if (keyBlob == null)
		{
			throw new ArgumentNullException("keyBlob");
		}
		DSAParameters result = default(DSAParameters);
		PacketWriter reader = new PacketWriter(keyBlob);
		DsaKeyBlobValidator.ValidateBlobHeader(reader, includePrivate);
		int keyLength = reader.muk();
		// These two reads skip the hash algorithm id and the constant 1 written by BuildBlob.
		reader.muk();
		reader.muk();
		int seedLength = reader.muk();
		int groupSize = reader.muk();
		int counter = reader.vuz();
		byte[] seed = reader.vut(seedLength);
		byte[] q = reader.vut(groupSize);
		byte[] p = reader.vut(keyLength);
		byte[] g = reader.vut(keyLength);
		byte[] y = reader.vut(keyLength);
		byte[] x = includePrivate ? reader.vut(groupSize) : null;
		result.Counter = counter;
		result.Seed = seed;
		result.P = p;
		result.Q = q;
		result.G = g;
		result.Y = y;
		if (includePrivate)
		{
			result.X = x;
		}
		return result;
	}
}
