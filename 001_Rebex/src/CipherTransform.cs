using System;
using System.Security.Cryptography;

/// <summary>
/// An SSH cipher of one direction (RFC 4253 CBC ciphers and arcfour, RFC 4344 CTR ciphers, RFC 4345
/// arcfour128/256, RFC 5647 with OpenSSH's AES-GCM framing): holds its key and IV and creates the
/// packet codec that encrypts or decrypts with them.
/// </summary>
internal class CipherTransform
{
	private readonly string name;
	private readonly bool encrypt;
	private readonly bool gcm;
	private readonly bool chacha;
	private readonly int keySize;
	private readonly int blockSize;
	private readonly bool ctr;
	private readonly bool rc4;
	private readonly int discard;
	private readonly Func<Org.BouncyCastle.Crypto.IBlockCipher> engine;
	private readonly Func<SymmetricAlgorithm> algorithm;
	private byte[] iv;
	private byte[] key;

	public CipherTransform(string name, bool encrypt)
	{
		this.name = name;
		this.encrypt = encrypt;
		// Sixteen bytes is the default; 3DES, Blowfish and the arcfour names lower it to 8.
		blockSize = 16;
		// Names without "-ctr" use CBC, apart from arcfour and the AEAD names, which take their
		// own paths.
		ctr = name.EndsWith("-ctr", StringComparison.Ordinal);
		switch (name)
		{
			case "aes128-ctr": case "aes128-cbc": keySize = 16; algorithm = Aes.Create; break;
			case "aes192-ctr": case "aes192-cbc": keySize = 24; algorithm = Aes.Create; break;
			case "aes256-ctr": case "aes256-cbc": keySize = 32; algorithm = Aes.Create; break;
			case "3des-ctr": case "3des-cbc": keySize = 24; blockSize = 8; algorithm = TripleDES.Create; break;
			case "twofish128-ctr": case "twofish128-cbc": keySize = 16; engine = () => new Org.BouncyCastle.Crypto.Engines.TwofishEngine(); break;
			case "twofish192-ctr": case "twofish192-cbc": keySize = 24; engine = () => new Org.BouncyCastle.Crypto.Engines.TwofishEngine(); break;
			// "twofish-cbc" is the older name of twofish256-cbc.
			case "twofish256-ctr": case "twofish256-cbc": case "twofish-cbc": keySize = 32; engine = () => new Org.BouncyCastle.Crypto.Engines.TwofishEngine(); break;
			// The two Blowfish names differ in key size: 32 bytes in counter mode and 16 in CBC.
			case "blowfish-ctr": keySize = 32; blockSize = 8; engine = () => new Org.BouncyCastle.Crypto.Engines.BlowfishEngine(); break;
			case "blowfish-cbc": keySize = 16; blockSize = 8; engine = () => new Org.BouncyCastle.Crypto.Engines.BlowfishEngine(); break;
			// arcfour128 and arcfour256 throw away the first 1536 bytes of keystream (RFC 4345).
			case "arcfour": keySize = 16; blockSize = 8; rc4 = true; break;
			case "arcfour128": keySize = 16; blockSize = 8; rc4 = true; discard = 1536; break;
			case "arcfour256": keySize = 32; blockSize = 8; rc4 = true; discard = 1536; break;
			case "aes128-gcm@openssh.com": keySize = 16; gcm = true; break;
			case "aes256-gcm@openssh.com": keySize = 32; gcm = true; break;
			// Two ChaCha20 keys: the second encrypts the payload, the first the length field.
			case "chacha20-poly1305@openssh.com": keySize = 64; chacha = true; break;
			default: throw new NotSupportedException("Unsupported cipher '" + name + "'.");
		}
	}

	public string Name => name;

	public bool Encrypt => encrypt;

	// Authenticated ciphers need no MAC.
	public bool IsAuthenticated => gcm || chacha;

	/// <summary>
	/// The IV size is 0 for ChaCha20 and arcfour, 12 for GCM, and otherwise the block size, for
	/// example 16 for AES and 8 for 3DES.
	/// </summary>
	public int IvSize => chacha || rc4 ? 0 : gcm ? 12 : blockSize;

	public int KeySize => keySize;

	public void SetIV(byte[] value) => iv = value;

	public void SetKey(byte[] value) => key = value;

	public ProtocolMessage CreateEncryptor(ProtocolMessage previous, MacAlgorithm mac, int? compressionLevel)
	{
		// Any non-null level throws, even 0.
		if (compressionLevel != null)
			throw new NotSupportedException("Compression is not supported.");
		if (chacha)
			return new ChaChaCodec(previous.SequenceNumber, key);
		if (gcm)
			return new GcmCodec(previous.SequenceNumber, key, iv);
		// Only the platform cipher path sets owner, and that cipher is disposed when the codec
		// closes.
		return new CtrCodec(previous.SequenceNumber, CreateTransform(true, out IDisposable owner), blockSize, mac, owner);
	}

	public ProtocolMessage CreateDecryptor(ProtocolMessage previous, MacAlgorithm mac, bool compressed)
	{
		if (compressed)
			throw new NotSupportedException("Compression is not supported.");
		if (chacha)
			return new ChaChaCodec(previous.SequenceNumber, key);
		if (gcm)
			return new GcmCodec(previous.SequenceNumber, key, iv);
		return new CtrCodec(previous.SequenceNumber, CreateTransform(false, out IDisposable owner), blockSize, mac, owner);
	}

	/// <summary>
	/// The keystream or chaining state of one direction, kept from packet to packet: transforms
	/// whole blocks in place.
	/// </summary>
	private Action<byte[], int, int> CreateTransform(bool encrypting, out IDisposable owner)
	{
		owner = null;
		if (rc4)
		{
			var arcfour = new Org.BouncyCastle.Crypto.Engines.RC4Engine();
			arcfour.Init(true, new Org.BouncyCastle.Crypto.Parameters.KeyParameter(key));
			// Plain arcfour has a discard of 0, so nothing is skipped. RC4 is symmetric, so both
			// directions initialize the same way.
			arcfour.ProcessBytes(new byte[discard], 0, discard, new byte[discard], 0);
			// The keystream continues across packets, so calls must arrive in stream order.
			return (buffer, offset, count) => arcfour.ProcessBytes(buffer, offset, count, buffer, offset);
		}
		if (engine != null)
		{
			// SicBlockCipher is counter mode. Both modes work one whole block at a time, in place.
			Org.BouncyCastle.Crypto.IBlockCipher mode = ctr ? new Org.BouncyCastle.Crypto.Modes.SicBlockCipher(engine()) : new Org.BouncyCastle.Crypto.Modes.CbcBlockCipher(engine());
			mode.Init(encrypting, new Org.BouncyCastle.Crypto.Parameters.ParametersWithIV(new Org.BouncyCastle.Crypto.Parameters.KeyParameter(key), iv));
			return (buffer, offset, count) =>
			{
				for (int i = 0; i < count; i += blockSize)
					mode.ProcessBlock(buffer, offset + i, buffer, offset + i);
			};
		}
		SymmetricAlgorithm cipher = algorithm();
		cipher.Key = key;
		owner = cipher;
		if (ctr)
		{
			// The counter is a copy, so iv stays unchanged while the counter persists from packet
			// to packet.
			byte[] counter = (byte[])iv.Clone();
			byte[] keyStream = new byte[blockSize];
			return (buffer, offset, count) =>
			{
				for (int i = 0; i < count; i += blockSize)
				{
					// Counter mode encrypts the counter in both directions and XORs the result
					// into the data.
					cipher.EncryptEcb(counter, keyStream, PaddingMode.None);
					// A short final block uses only the needed keystream bytes. For example, a
					// count of 20 with a block size of 16 uses 4 bytes of the second block.
					for (int j = 0; j < blockSize && i + j < count; j++)
						buffer[offset + i + j] ^= keyStream[j];
					// The counter is big-endian, and a carry moves left: ..00 FF becomes ..01 00,
					// and all FF wraps to zero.
					for (int k = blockSize - 1; k >= 0; k--)
					{
						if (++counter[k] != 0)
							break;
					}
				}
			};
		}
		cipher.Mode = CipherMode.CBC;
		cipher.Padding = PaddingMode.None;
		// One transform keeps the CBC chain, so each packet continues from the last ciphertext
		// block of the one before.
		ICryptoTransform chain = encrypting ? cipher.CreateEncryptor(key, iv) : cipher.CreateDecryptor(key, iv);
		return (buffer, offset, count) =>
		{
			// The input is copied first so that the transform never reads bytes it has already
			// overwritten.
			byte[] input = new byte[count];
			Array.Copy(buffer, offset, input, 0, count);
			chain.TransformBlock(input, 0, count, buffer, offset);
		};
	}

	/// <summary>
	/// Writes length, padding length, payload and random padding into output, padded to a multiple
	/// of blockSize. With lengthExcluded the length field is not counted in the padding (AEAD).
	/// Returns the number of bytes written.
	/// </summary>
	internal static int Frame(byte[] payload, int length, byte[] output, int blockSize, bool lengthExcluded)
	{
		// The header counts the packet_length field (4 bytes) and the padding_length byte (1), or
		// only that byte when the length field is excluded.
		int header = lengthExcluded ? 1 : 5;
		int padding = blockSize - ((length + header) % blockSize);
		// SSH needs at least 4 padding bytes. For example, a length of 10 with a block size of 16
		// gives 1 byte of padding, raised to 17; packetLength is 28, and 32 is returned.
		if (padding < 4)
			padding += blockSize;
		int packetLength = length + padding + 1;
		output[0] = (byte)(packetLength >> 24);
		output[1] = (byte)(packetLength >> 16);
		output[2] = (byte)(packetLength >> 8);
		output[3] = (byte)packetLength;
		output[4] = (byte)padding;
		Array.Copy(payload, 0, output, 5, length);
		// Output must hold packetLength + 4 bytes, plus room for any MAC or tag that callers
		// append.
		RandomNumberGenerator.Fill(new Span<byte>(output, 5 + length, padding));
		return packetLength + 4;
	}

	/// <summary>
	/// Copies the payload of a plain packet (length field first) into a new array.
	/// </summary>
	internal static int ExtractPayload(byte[] buffer, int offset, int count, out byte[] payload)
	{
		// The uint shifts keep the top byte from sign-extending. A length above int.MaxValue turns
		// negative and fails the check below.
		int packetLength = (int)(((uint)buffer[offset] << 24) | ((uint)buffer[offset + 1] << 16) | ((uint)buffer[offset + 2] << 8) | buffer[offset + 3]);
		int padding = buffer[offset + 4];
		int length = packetLength - padding - 1;
		// The check rejects padding that leaves no payload byte and lengths larger than the bytes
		// at hand.
		if (length < 1 || packetLength + 4 > count)
			throw new SshException(false, DisconnectReason.ProtocolError, "Invalid packet padding.");
		payload = new byte[length];
		Array.Copy(buffer, offset + 5, payload, 0, length);
		return length;
	}

	private static int ReadLength(byte[] buffer, int offset)
		=> (int)(((uint)buffer[offset] << 24) | ((uint)buffer[offset + 1] << 16) | ((uint)buffer[offset + 2] << 8) | buffer[offset + 3]);

	/// <summary>
	/// A block cipher (counter or CBC mode) or arcfour with an HMAC over the plain packet, or, for the encrypt-then-MAC forms,
	/// over the encrypted packet whose length field stays in clear.
	/// </summary>
	private sealed class CtrCodec : ProtocolMessage
	{
		private readonly Action<byte[], int, int> transform;
		private readonly int blockSize;
		private readonly MacAlgorithm mac;
		private readonly IDisposable owner;
		private readonly bool encryptThenMac;
		private int sequenceNumber;
		private bool firstBlockDone;

		public CtrCodec(int sequenceNumber, Action<byte[], int, int> transform, int blockSize, MacAlgorithm mac, IDisposable owner)
		{
			this.owner = owner;
			this.sequenceNumber = sequenceNumber;
			this.transform = transform;
			this.blockSize = blockSize;
			this.mac = mac;
			this.encryptThenMac = mac.IsEncryptThenMac;
		}

		public override int SequenceNumber => sequenceNumber;

		/// <summary>
		/// With encrypt-then-MAC, the 4 length bytes are plain. Otherwise a whole first block must
		/// be decrypted to read the length.
		/// </summary>
		public override int ExtraLength => encryptThenMac ? 4 : blockSize;

		// Blocks are always whole: SSH packets are padded to the block size.
		private void Transform(byte[] buffer, int offset, int count) => transform(buffer, offset, count);

		public override int Decode(byte[] buffer, int offset, int count)
		{
			// The length field of an encrypt-then-MAC packet is sent in the clear, so nothing is
			// decrypted here.
			if (encryptThenMac)
				return count;
			Transform(buffer, offset, count);
			firstBlockDone = true;
			return count;
		}

		public override int Encode(byte[] buffer, int offset, int count)
		{
			int packetLength = ReadLength(buffer, offset);
			// The length plus its 4 bytes must fill whole blocks, except with encrypt-then-MAC,
			// where the length is excluded. The limit is 262144 bytes.
			if (packetLength < 12 || (packetLength + (encryptThenMac ? 0 : 4)) % blockSize != 0 || packetLength > 262144)
				throw new SshException(false, DisconnectReason.ProtocolError, "Invalid packet length.");
			// This is the whole packet size, for example 28 + 4 + 32 = 64 with hmac-sha2-256.
			return packetLength + 4 + mac.HashSize;
		}

		public override int DecodeSegment(ArraySegment<byte> packet, out byte[] payload)
		{
			byte[] buffer = packet.Array;
			int offset = packet.Offset;
			int length = packet.Count - mac.HashSize;
			// The number is incremented before the MAC is computed, as EncodeInto also does. An
			// int wraps to the same 32 bits as the protocol's counter.
			sequenceNumber++;
			if (encryptThenMac)
			{
				// The MAC is checked over the ciphertext before anything is decrypted, and the
				// plain length field is skipped.
				CheckMac(buffer, offset, length);
				Transform(buffer, offset + 4, length - 4);
			}
			else
			{
				// A block Decode already transformed must be skipped, because a second pass would
				// corrupt it and advance the cipher state.
				int start = firstBlockDone ? blockSize : 0;
				Transform(buffer, offset + start, length - start);
				firstBlockDone = false;
				// Without encrypt-then-MAC, the MAC covers the plain packet, including its length
				// field.
				CheckMac(buffer, offset, length);
			}
			return ExtractPayload(buffer, offset, length, out payload);
		}

		private void CheckMac(byte[] buffer, int offset, int length)
		{
			byte[] expected = mac.ComputeHash(sequenceNumber, buffer, offset, length);
			// The comparison takes constant time, so its timing does not show how many bytes
			// match.
			if (!CryptographicOperations.FixedTimeEquals(expected, new ReadOnlySpan<byte>(buffer, offset + length, mac.HashSize)))
				throw new SshException(false, DisconnectReason.MacError, "Invalid packet MAC.");
		}

		public override int EncodeInto(byte[] payload, int length, byte[] output)
		{
			// For encrypt-then-MAC, only the encrypted part is aligned to the block size.
			int count = Frame(payload, length, output, blockSize, encryptThenMac);
			sequenceNumber++;
			byte[] hash;
			if (encryptThenMac)
			{
				// The length stays plain, and the MAC covers the ciphertext together with that
				// length.
				Transform(output, 4, count - 4);
				hash = mac.ComputeHash(sequenceNumber, output, 0, count);
			}
			else
			{
				// The MAC is taken over the plain packet and then everything is encrypted, in that
				// order.
				hash = mac.ComputeHash(sequenceNumber, output, 0, count);
				Transform(output, 0, count);
			}
			// Output needs mac.HashSize spare bytes after count.
			Array.Copy(hash, 0, output, count, hash.Length);
			return count + hash.Length;
		}

		public override void Close()
		{
			owner?.Dispose();
		}
	}

	/// <summary>
	/// AES-GCM as OpenSSH frames it: the length field is plain and authenticated, the rest is
	/// encrypted, and the 16-byte tag follows; the IV's last 8 bytes count the packets.
	/// </summary>
	private sealed class GcmCodec : ProtocolMessage
	{
		private readonly System.Security.Cryptography.AesGcm aes;
		private readonly byte[] nonce;
		private int sequenceNumber;

		public GcmCodec(int sequenceNumber, byte[] key, byte[] iv)
		{
			this.sequenceNumber = sequenceNumber;
			// The tag is 16 bytes.
			this.aes = new System.Security.Cryptography.AesGcm(key, 16);
			// The nonce is copied, so advancing it leaves iv unchanged.
			this.nonce = (byte[])iv.Clone();
		}

		public override int SequenceNumber => sequenceNumber;

		public override int ExtraLength => 4;

		public override int Decode(byte[] buffer, int offset, int count) => count;

		public override int Encode(byte[] buffer, int offset, int count)
		{
			int packetLength = ReadLength(buffer, offset);
			// Framing excludes the length field, so packetLength alone must be a multiple of 16,
			// at least 16 and at most 262144.
			if (packetLength < 16 || packetLength % 16 != 0 || packetLength > 262144)
				throw new SshException(false, DisconnectReason.ProtocolError, "Invalid packet length.");
			return packetLength + 4 + 16;
		}

		private void NextNonce()
		{
			// Only bytes 4 to 11 count, big-endian, and they wrap within those 8 bytes. Bytes 0 to
			// 3 stay fixed.
			for (int k = 11; k >= 4; k--)
			{
				if (++nonce[k] != 0)
					break;
			}
		}

		public override int DecodeSegment(ArraySegment<byte> packet, out byte[] payload)
		{
			byte[] buffer = packet.Array;
			int offset = packet.Offset;
			int length = packet.Count - 4 - 16;
			byte[] plain = new byte[length + 4];
			// The length field is plain and serves as associated data, so it is copied as it is.
			Array.Copy(buffer, offset, plain, 0, 4);
			try
			{
				// A tag mismatch throws CryptographicException, which is reported as a MAC error.
				aes.Decrypt(nonce, new ReadOnlySpan<byte>(buffer, offset + 4, length), new ReadOnlySpan<byte>(buffer, offset + 4 + length, 16), new Span<byte>(plain, 4, length), new ReadOnlySpan<byte>(buffer, offset, 4));
			}
			catch (CryptographicException ex)
			{
				throw new SshException(false, DisconnectReason.MacError, "Invalid packet MAC.", ex);
			}
			// The nonce advances only after a packet authenticates.
			NextNonce();
			sequenceNumber++;
			return ExtractPayload(plain, 0, plain.Length, out payload);
		}

		public override int EncodeInto(byte[] payload, int length, byte[] output)
		{
			int count = Frame(payload, length, output, 16, true);
			// The packet is encrypted in place from offset 4, and the tag is written right after
			// count, so output needs 16 spare bytes.
			aes.Encrypt(nonce, new ReadOnlySpan<byte>(output, 4, count - 4), new Span<byte>(output, 4, count - 4), new Span<byte>(output, count, 16), new ReadOnlySpan<byte>(output, 0, 4));
			NextNonce();
			sequenceNumber++;
			return count + 16;
		}

		public override void Close()
		{
			aes.Dispose();
		}
	}

	/// <summary>
	/// ChaCha20-Poly1305 as OpenSSH defines it: the length field is encrypted with the first key,
	/// the rest with the second, the packet's sequence number is the nonce, and the Poly1305 tag
	/// (keyed from the second key's first block) covers the whole encrypted packet.
	/// </summary>
	private sealed class ChaChaCodec : ProtocolMessage
	{
		private readonly byte[] mainKey;
		private readonly byte[] headerKey;
		private int sequenceNumber;

		public ChaChaCodec(int sequenceNumber, byte[] key)
		{
			this.sequenceNumber = sequenceNumber;
			this.mainKey = new byte[32];
			this.headerKey = new byte[32];
			// Bytes 0 to 31 key the payload and Poly1305, and bytes 32 to 63 key the length field.
			Array.Copy(key, 0, mainKey, 0, 32);
			Array.Copy(key, 32, headerKey, 0, 32);
		}

		public override int SequenceNumber => sequenceNumber;

		public override int ExtraLength => 4;

		private static Org.BouncyCastle.Crypto.Engines.ChaChaEngine CreateEngine(byte[] key, int sequence, bool encrypt)
		{
			// The 8-byte nonce holds the sequence number, big-endian, in its last 4 bytes; for
			// example, 5 gives 00 00 00 00 00 00 00 05.
			byte[] nonce = new byte[8];
			nonce[4] = (byte)(sequence >> 24);
			nonce[5] = (byte)(sequence >> 16);
			nonce[6] = (byte)(sequence >> 8);
			nonce[7] = (byte)sequence;
			var engine = new Org.BouncyCastle.Crypto.Engines.ChaChaEngine(20);
			engine.Init(encrypt, new Org.BouncyCastle.Crypto.Parameters.ParametersWithIV(new Org.BouncyCastle.Crypto.Parameters.KeyParameter(key), nonce));
			return engine;
		}

		// The engine of the payload key, positioned at block 1; block 0 keys Poly1305.
		private static byte[] PolyKey(Org.BouncyCastle.Crypto.Engines.ChaChaEngine engine)
		{
			byte[] block = new byte[64];
			// Consuming 64 bytes moves the engine to block 1, where payload encryption begins.
			// Only 32 bytes of block 0 are kept.
			engine.ProcessBytes(new byte[64], 0, 64, block, 0);
			byte[] polyKey = new byte[32];
			Array.Copy(block, polyKey, 32);
			return polyKey;
		}

		private static byte[] Tag(byte[] polyKey, byte[] buffer, int offset, int count)
		{
			var poly = new Org.BouncyCastle.Crypto.Macs.Poly1305();
			poly.Init(new Org.BouncyCastle.Crypto.Parameters.KeyParameter(polyKey));
			poly.BlockUpdate(buffer, offset, count);
			byte[] tag = new byte[16];
			poly.DoFinal(tag, 0);
			return tag;
		}

		private int DecryptLength(byte[] buffer, int offset, int sequence)
		{
			byte[] length = new byte[4];
			// A fresh engine starts at block 0 of the header key every time.
			CreateEngine(headerKey, sequence, false).ProcessBytes(buffer, offset, 4, length, 0);
			return ReadLength(length, 0);
		}

		public override int Decode(byte[] buffer, int offset, int count) => count;

		public override int Encode(byte[] buffer, int offset, int count)
		{
			// The counter advances only in DecodeSegment, so the packet being read uses the next
			// number. For example, after 6 comes 7.
			int packetLength = DecryptLength(buffer, offset, sequenceNumber + 1);
			if (packetLength < 8 || packetLength % 8 != 0 || packetLength > 262144)
				throw new SshException(false, DisconnectReason.ProtocolError, "Invalid packet length.");
			return packetLength + 4 + 16;
		}

		public override int DecodeSegment(ArraySegment<byte> packet, out byte[] payload)
		{
			byte[] buffer = packet.Array;
			int offset = packet.Offset;
			int length = packet.Count - 16;
			// The counter is incremented first so the nonce matches the number Encode used for
			// this packet.
			sequenceNumber++;
			var engine = CreateEngine(mainKey, sequenceNumber, false);
			// The tag is verified over the encrypted length and payload before anything is
			// decrypted.
			byte[] expected = Tag(PolyKey(engine), buffer, offset, length);
			if (!CryptographicOperations.FixedTimeEquals(expected, new ReadOnlySpan<byte>(buffer, offset + length, 16)))
				throw new SshException(false, DisconnectReason.MacError, "Invalid packet MAC.");
			byte[] plain = new byte[length];
			int packetLength = DecryptLength(buffer, offset, sequenceNumber);
			plain[0] = (byte)(packetLength >> 24);
			plain[1] = (byte)(packetLength >> 16);
			plain[2] = (byte)(packetLength >> 8);
			plain[3] = (byte)packetLength;
			// The engine continues at block 1, after the Poly1305 key block.
			engine.ProcessBytes(buffer, offset + 4, length - 4, plain, 4);
			return ExtractPayload(plain, 0, plain.Length, out payload);
		}

		public override int EncodeInto(byte[] payload, int length, byte[] output)
		{
			int count = Frame(payload, length, output, 8, true);
			sequenceNumber++;
			// The length is encrypted first, then the payload, and the tag covers both in
			// encrypted form.
			CreateEngine(headerKey, sequenceNumber, true).ProcessBytes(output, 0, 4, output, 0);
			var engine = CreateEngine(mainKey, sequenceNumber, true);
			// The Poly1305 key must be taken before the payload, so that the payload starts at
			// block 1.
			byte[] polyKey = PolyKey(engine);
			engine.ProcessBytes(output, 4, count - 4, output, 4);
			byte[] tag = Tag(polyKey, output, 0, count);
			Array.Copy(tag, 0, output, count, 16);
			return count + 16;
		}
	}
}
