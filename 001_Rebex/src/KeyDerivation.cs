using System;
using System.IO;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;

/// <summary>
/// Derives the session keys of RFC 4253 7.2: HASH(K || H || letter || session_id), extended with
/// HASH(K || H || K1 || ...) until long enough.
/// </summary>
internal class KeyDerivation
{
	private readonly HashAlgorithmName hash;
	private readonly byte[] encodedSecret;
	private readonly byte[] exchangeHash;
	private readonly byte[] sessionId;

	public KeyDerivation(KeyDerivationParameters2 parameters, byte[] exchangeHash, byte[] sessionId)
	{
		this.hash = GetHashName(parameters.Algorithm);
		this.encodedSecret = EncodeMpint(parameters.SharedSecret);
		// exchangeHash and sessionId are kept as given, not copied, so changing those arrays later
		// changes the derived keys.
		this.exchangeHash = exchangeHash;
		this.sessionId = sessionId;
	}

	internal static HashAlgorithmName GetHashName(HashingAlgorithmId algorithm)
	{
		switch (algorithm)
		{
			case HashingAlgorithmId.SHA1: return HashAlgorithmName.SHA1;
			case HashingAlgorithmId.SHA256: return HashAlgorithmName.SHA256;
			case HashingAlgorithmId.SHA384: return HashAlgorithmName.SHA384;
			case HashingAlgorithmId.SHA512: return HashAlgorithmName.SHA512;
			default: throw new NotSupportedException("Unsupported hash algorithm.");
		}
	}

	// mpint: 4-byte length, then the value without leading zeros and with a zero byte before a
	// set top bit.
	private static byte[] EncodeMpint(byte[] value)
	{
		int start = 0;
		while (start < value.Length && value[start] == 0)
			start++;
		int length = value.Length - start;
		// The pad byte keeps the value positive. For example, {00, 80, 01} encodes as 00 00 00 03
		// 00 80 01, and an all-zero input encodes as length 0 with no body.
		bool pad = length > 0 && (value[start] & 0x80) != 0;
		int total = length + (pad ? 1 : 0);
		byte[] result = new byte[4 + total];
		result[0] = (byte)(total >> 24);
		result[1] = (byte)(total >> 16);
		result[2] = (byte)(total >> 8);
		result[3] = (byte)total;
		Array.Copy(value, start, result, 4 + (pad ? 1 : 0), length);
		return result;
	}

	/// <summary>
	/// (byte)letter keeps only the low 8 bits of the char.
	/// </summary>
	public byte[] DeriveKey(char letter, int size)
	{
		byte[] key;
		using (IncrementalHash h = IncrementalHash.CreateHash(hash))
		{
			h.AppendData(encodedSecret);
			h.AppendData(exchangeHash);
			h.AppendData(new byte[] { (byte)letter });
			h.AppendData(sessionId);
			// GetHashAndReset leaves h ready for reuse, so the same instance serves every
			// extension round.
			key = h.GetHashAndReset();
			// Each round hashes K || H || all key bytes so far, not just the last block.
			while (key.Length < size)
			{
				h.AppendData(encodedSecret);
				h.AppendData(exchangeHash);
				h.AppendData(key);
				byte[] next = h.GetHashAndReset();
				byte[] joined = new byte[key.Length + next.Length];
				Array.Copy(key, joined, key.Length);
				Array.Copy(next, 0, joined, key.Length, next.Length);
				key = joined;
			}
		}
		if (key.Length == size)
			return key;
		// For example, SHA-1 with size 24 yields 20, then 40 bytes, and only the first 24 are
		// returned.
		byte[] result = new byte[size];
		Array.Copy(key, result, size);
		return result;
	}
}
