/// <summary>
/// Derives secrets of the key schedule by HKDF-Expand-Label.
/// </summary>
internal static class SecretDerivation
{
	/// <summary>
	/// Uses the transcript hash as the context and the hash size of the hasher as the output
	/// length.
	/// </summary>
	public static Secret DeriveSecret(Secret secret, HkdfLabel label, TranscriptHash transcriptHash, HashProvider hasher)
		=> DeriveSecretCore(secret, label, (HandshakeContext)transcriptHash, (int)HashingAlgorithmExtensions.ToDescriptor(hasher), hasher);

	public static Secret DeriveSecretCore(Secret secret, HkdfLabel label, HandshakeContext context, int length, HashProvider hasher)
	{
		// The closure carries the hasher into the HMAC delegate and records whether its key still
		// has to be set.
		var closure = new HashClosure();
		closure.Hasher = hasher;

		DataBuffer<byte> hkdfLabel = BuildHkdfLabel(label, context, length);
		closure.Pending = true;

		OutputKeyingMaterial okm = Hkdf.Expand((PseudoRandomKey)secret, hkdfLabel,
			(int)HashingAlgorithmExtensions.ToDescriptor(closure.Hasher), length, closure.ComputeHmac);

		// The label buffer is rented from the shared pool, so it goes to ReleaseBuffer only after
		// Expand has finished reading it.
		SegmentExtensions.ReleaseBuffer(hkdfLabel);
		return (Secret)okm;
	}

	/// <summary>
	/// Encodes the HKDF label: output length, label and context.
	/// </summary>
	private static DataBuffer<byte> BuildHkdfLabel(HkdfLabel label, HandshakeContext context, int length)
	{
		int contextLength = context.ContextBytes.Count;
		int labelLength = label.ValueBytes.Count;
		// The four extra bytes hold the two-byte output length and the two one-byte length
		// prefixes. For example, a 10-byte label and a 32-byte context give 46.
		int size = 4 + labelLength + contextLength;

		DataBuffer<byte> buffer = ArrayExtensions2.Slice(ArrayPool<byte>.Shared.Rent(size), 0, size);
		var writer = new PacketWriter(buffer);
		writer.WriteUInt16((ushort)length);
		writer.WriteByte((byte)labelLength);
		PacketWriterExtensions.WriteBuffer(writer, (DataBuffer<byte>)label);
		writer.WriteByte((byte)contextLength);
		PacketWriterExtensions.WriteBuffer(writer, (DataBuffer<byte>)context);
		return buffer;
	}

	private sealed class HashClosure
	{
		public bool Pending;
		public HashProvider Hasher;

		internal DataBuffer<byte> ComputeHmac(DataBuffer<byte> key, DataBuffer<byte> data)
		{
			// The key is set once, on the first call.
			if (Pending)
			{
				// Expand passes the same key for every block, so the key is set on the first call
				// and later calls only hash the data.
				Hasher.Mode = SignatureMode.Encoded2;
				Hasher.SetKey(key.ToArray());
				Pending = false;
			}

			return (DataBuffer<byte>)Hasher.ComputeHash(data.ToArray());
		}
	}
}
