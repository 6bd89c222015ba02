/*
 * Implements HKDF extract and expand around an HMAC delegate supplied by the caller, which takes
 * the key first and the data second. Extract turns the salt and input keying material into a
 * pseudo-random key. Expand chains HMAC blocks from that key until the requested length is filled.
 */
using System;

internal static class Hkdf
{
	public static PseudoRandomKey Extract(DataBuffer<byte> salt, InputKeyingMaterial ikm, int hashSizeInBytes,
		Func<DataBuffer<byte>, DataBuffer<byte>, DataBuffer<byte>> hMacFunc)
	{
		if (hashSizeInBytes <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(hashSizeInBytes));
		}

		if (ikm.KeyBytes.IsNull)
		{
			throw new ArgumentException(nameof(ikm));
		}

		if (hMacFunc == null)
		{
			throw new ArgumentNullException(nameof(hMacFunc));
		}

		// A null salt is replaced by a zero-filled key of hash length, which is then used as the
		// HMAC key.
		var newSalt = salt.IsNull ? (DataBuffer<byte>)new byte[hashSizeInBytes] : salt;
		return new PseudoRandomKey(hMacFunc(newSalt, ikm));
	}

	public static OutputKeyingMaterial Expand(
		PseudoRandomKey prk, DataBuffer<byte> info, int hashSize, int requiredOutputLength,
		Func<DataBuffer<byte>, DataBuffer<byte>, DataBuffer<byte>> hMacFunc)
	{
		if (prk.KeyBytes.IsNull)
		{
			throw new ArgumentException("key");
		}

		if (requiredOutputLength <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(requiredOutputLength));
		}

		if(hMacFunc == null)
		{
			throw new ArgumentNullException(nameof(hMacFunc));
		}

		if (hashSize <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(hashSize));
		}

		// Note: Size of the key must be of at least hash size length.
		if (prk.KeyBytes.Count < hashSize)
		{
			throw new ArgumentException("key");
		}

		DataBuffer<byte> actualInfo = info.IsNull ? (DataBuffer<byte>)TlsMessages.EmptyBytes : info;

		// HKDF-expanded result; the remaining part still to be written.
		DataBuffer<byte> remainingOutput = ArrayExtensions2.AsSegment(new byte[requiredOutputLength]);

		// T (0) is empty.
		DataBuffer<byte> okm = ArrayExtensions2.AsSegment(new byte[0]);

		int cnt = 1;
		int remainingLength = requiredOutputLength;

		// Calculate.
		while (remainingLength > 0)
		{
			// Data (N) = T (N - 1) + info + counter
			int dataSize = okm.Count + actualInfo.Count + 1;
			DataBuffer<byte> data = ArrayExtensions2.AsSegment(new byte[dataSize]);

			okm.CopyTo(data);
			actualInfo.CopyTo(data.Slice(okm.Count));
			data[dataSize - 1] = (byte)cnt;

			// Each block is the HMAC of the previous block, the info and a one-byte counter. For
			// example, with hash size 32 and 40 requested bytes, block 1 gives 32 bytes; block 2
			// hashes those 32 bytes plus the info plus 0x02 and keeps only 8.
			okm = hMacFunc(prk.KeyBytes, data);

			int bytesToWrite = Math.Min(remainingLength, hashSize);
			okm = okm.Slice(0, bytesToWrite);
			okm.CopyTo(remainingOutput);
			remainingOutput = remainingOutput.Slice(bytesToWrite);

			remainingLength -= okm.Count;
			cnt++;
		}

		// By now remainingOutput has been sliced down to nothing, so its underlying array, which
		// holds requiredOutputLength bytes, is wrapped and returned.
		return new OutputKeyingMaterial(ArrayExtensions2.AsSegment(remainingOutput.Array));
	}
}
