/*
 * Reads and writes DSA key blobs in a fixed layout: a 20-byte seed, a 20-byte Q and, for private
 * keys, a 20-byte X, with P, G and Y each taking the length stored in the header. The encode
 * methods pull DSAParameters out of the key info, validate them through DsaKeyBlobValidator and
 * write the blob. The decode methods check the magic and read the fields back in the same order.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// CNG key blob format for DSA keys
/// that does not contain any domain algorithms.
/// </summary>
/// <threadsafety static="true" instance="true" />
internal class DsaLegacyKeyBlobFormat : IBlobKeyFormat, IPrivateKeyCodec, IPublicKeyCodec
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
		int keyLength = parameters.P.Length;
		// The size is the DigestPair structure's size plus P, G and a Y as long as P. For a
		// 128-byte P and G that is the structure size plus 384, and a private blob adds 20 bytes
		// for X.
		int size = Marshal.SizeOf(typeof(BCryptInterop.DigestPair)) + parameters.P.Length + parameters.G.Length + keyLength;
		if (includePrivate)
		{
			size += 20;
		}
		byte[] blob = new byte[size];
		PacketWriter writer = new PacketWriter(blob);
		int magic;
		if (includePrivate)
		{
			magic = 1448104772;
		}
		else
		{
			magic = 1112560452;
		}
		writer.mua(magic);
		writer.mua(parameters.P.Length);
		// Without a positive counter and a seed, 24 bytes of 0xFF fill the counter and seed slots
		// instead.
		if (parameters.Counter <= 0 || parameters.Seed == null)
		{
			writer.mtx(byte.MaxValue, 24);
		}
		else
		{
			writer.mua(parameters.Counter);
			writer.muc(parameters.Seed);
		}
		writer.muc(parameters.Q);
		writer.muc(parameters.P);
		writer.muc(parameters.G);
		if (includePrivate)
		{
			// In a private blob the Y slot is written with the public value Y (left as filler when
			// Y is not given), followed by X.
			if (parameters.Y != null)
				writer.muc(parameters.Y);
			else
				writer.mtw(keyLength);
			writer.muc(parameters.X);
			return blob;
		}
		writer.muc(parameters.Y);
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
		int counter = reader.muk();
		// Seed, Q and X are read with a fixed length of 20, whatever the header's key length is.
		byte[] seed = reader.vut(20);
		byte[] q = reader.vut(20);
		byte[] p = reader.vut(keyLength);
		byte[] g = reader.vut(keyLength);
		byte[] y = reader.vut(keyLength);
		// X is read only for private blobs; a public result leaves X at its default.
		byte[] x = includePrivate ? reader.vut(20) : null;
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
