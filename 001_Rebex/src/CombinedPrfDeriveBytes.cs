/*
 * Builds a TLS-style pseudo-random function over an ASCII label followed by a seed. For MD5SHA1
 * the secret is split into two halves, one P_hash stream is run with MD5 on the first half and one
 * with SHA-1 on the second, and their outputs are XORed byte by byte. For SHA-256, SHA-384 or
 * SHA-512 a single P_hash stream is used over the whole secret. Each GetBytes call continues the
 * stream(s) until Reset starts them over.
 */
using System;
using System.Security.Cryptography;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

internal class CombinedPrfDeriveBytes : DeriveBytes
{
	private SignatureHashAlgorithm algorithm;

	private PHashDeriveBytes prf;

	private PHashDeriveBytes md5Prf;

	private PHashDeriveBytes sha1Prf;

	public override void Reset()
	{
		if (algorithm == SignatureHashAlgorithm.MD5SHA1)
		{
			md5Prf.Reset();
			sha1Prf.Reset();
			return;
		}
		if (prf != null)
		{
			prf.Reset();
		}
	}

	/// <summary>
	/// Both streams advance by the same cb, so they stay aligned for the XOR.
	/// </summary>
	public override byte[] GetBytes(int cb)
	{
		if (algorithm == SignatureHashAlgorithm.MD5SHA1)
		{
			byte[] bytes = md5Prf.GetBytes(cb);
			byte[] array2 = sha1Prf.GetBytes(cb);
			byte[] array = new byte[cb];
			for (int i = 0; i < cb; i++)
			{
				array[i] = (byte)(bytes[i] ^ array2[i]);
			}
			return array;
		}
		return prf.GetBytes(cb);
	}

	public CombinedPrfDeriveBytes(SignatureHashAlgorithm algorithm, byte[] secret, string label, byte[] seed)
	{
		this.algorithm = algorithm;
		// Label and seed are joined into one buffer ("label || seed") that every stream uses as
		// its seed.
		byte[] bytes = CodePageProvider.Ascii.GetBytes(label);
		byte[] array = new byte[bytes.Length + seed.Length];
		Array.Copy(bytes, 0, array, 0, bytes.Length);
		Array.Copy(seed, 0, array, bytes.Length, seed.Length);
		if (this.algorithm == SignatureHashAlgorithm.MD5SHA1)
		{
			// An odd length makes the halves share the middle byte: a 5-byte secret gives bytes
			// 0..2 for MD5 and 2..4 for SHA-1; a 48-byte secret splits evenly into 0..23 and
			// 24..47.
			int num = (secret.Length + 1) / 2;
			byte[] array2 = new byte[num];
			Array.Copy(secret, secret.Length - num, array2, 0, num);
			byte[] array3 = new byte[num];
			Array.Copy(secret, 0, array3, 0, num);
			md5Prf = new PHashDeriveBytes(HashingAlgorithmId.MD5, array3, array);
			sha1Prf = new PHashDeriveBytes(HashingAlgorithmId.SHA1, array2, array);
			return;
		}
		HashingAlgorithmId hashingAlgorithmId;
		switch (algorithm)
		{
		case SignatureHashAlgorithm.SHA256:
			hashingAlgorithmId = HashingAlgorithmId.SHA256;
			break;
		case SignatureHashAlgorithm.SHA384:
			hashingAlgorithmId = HashingAlgorithmId.SHA384;
			break;
		case SignatureHashAlgorithm.SHA512:
			hashingAlgorithmId = HashingAlgorithmId.SHA512;
			break;
		// Any other value, including plain SHA1 or MD5, is rejected here.
		default:
			throw new TlsException(AlertDescription.InternalError, "Unsupported algorithm.");
		}
		prf = new PHashDeriveBytes(hashingAlgorithmId, secret, array);
	}

	public void Reserved()
	{
	}
}
