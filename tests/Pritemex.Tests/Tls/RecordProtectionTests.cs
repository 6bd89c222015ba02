using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Rebex.Net;
using Rebex.Security.Certificates;
using Xunit;

namespace Pritemex.Tests.Tls
{
	/// <summary>
	/// TLS 1.2 record protection with an AEAD cipher and the TLS PRF (RFC 5246, 5288, 7905).
	/// The records are checked against AES-GCM computed here with the nonce and additional data the
	/// RFCs prescribe.
	/// </summary>
	public class RecordProtectionTests
	{
		private static readonly byte[] Key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
		private static readonly byte[] Plaintext = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\n");

		// RFC 7905 section 2: nonce = write IV XOR the 64-bit sequence number (left-padded), nothing
		// of it on the wire; the sequence number advances per record and the peer decrypts in order.
		[Fact]
		public void ImplicitNonceRecordsUseIvXorSequenceNumberAndDecryptBack()
		{
			byte[] iv = Enumerable.Range(0xA0, 12).Select(i => (byte)i).ToArray();
			var encryptor = new ExplicitNonceRecordEncryptor(new Gcm(Key, false), (byte[])iv.Clone());
			var decryptor = new ExplicitNonceRecordDecryptor(new Gcm(Key, true), (byte[])iv.Clone());

			for (long sequence = 0; sequence < 2; sequence++)
			{
				byte[] record = NewRecord(16);
				int length = encryptor.EncryptExplicitNonceRecord(record, 5 + Plaintext.Length);

				byte[] nonce = (byte[])iv.Clone();
				for (int i = 0; i < 8; i++) nonce[4 + i] ^= (byte)(sequence >> (56 - 8 * i));
				var (cipherText, tag) = Seal(nonce, AdditionalData(sequence), Plaintext);
				Assert.Equal(5 + Plaintext.Length + 16, length);
				Assert.Equal(new byte[] { 23, 3, 3, 0, (byte)(Plaintext.Length + 16) }, record.Take(5));
				Assert.Equal(cipherText.Concat(tag), record.Skip(5).Take(length - 5));

				int end = decryptor.DecryptExplicitNonceRecord(record, length);
				Assert.Equal(Plaintext, record.Skip(5).Take(end - 5));
			}
		}

		// RFC 5288 section 3: nonce = 4-byte salt (client_write_IV) || 8-byte explicit nonce, which
		// is the sequence number and travels after the header; a changed byte fails with
		// decryption_failed.
		[Fact]
		public void ExplicitNonceRecordsCarryTheSequenceNumberAndATamperedOneIsRejected()
		{
			byte[] salt = { 0x11, 0x22, 0x33, 0x44 };
			var encryptor = new AeadRecordEncryptor(new Gcm(Key, false), salt);
			var decryptor = new AeadRecordDecryptor(new Gcm(Key, true), salt);

			byte[] first = NewRecord(24);
			int firstLength = encryptor.EncryptAeadRecord(first, 5 + Plaintext.Length);
			byte[] record = NewRecord(24);
			int length = encryptor.EncryptAeadRecord(record, 5 + Plaintext.Length);

			byte[] explicitNonce = { 0, 0, 0, 0, 0, 0, 0, 1 };
			var (cipherText, tag) = Seal(salt.Concat(explicitNonce).ToArray(), AdditionalData(1), Plaintext);
			Assert.Equal(5 + 8 + Plaintext.Length + 16, length);
			Assert.Equal(explicitNonce.Concat(cipherText).Concat(tag), record.Skip(5).Take(length - 5));

			decryptor.DecryptAeadRecord(CopyOf(first, firstLength), firstLength);
			byte[] second = CopyOf(record, length);
			int end = decryptor.DecryptAeadRecord(second, length);
			Assert.Equal(Plaintext, second.Skip(5).Take(end - 5));

			byte[] tampered = CopyOf(record, length);
			tampered[20] ^= 1;
			var failed = new AeadRecordDecryptor(new Gcm(Key, true), salt);
			failed.DecryptAeadRecord(CopyOf(first, firstLength), firstLength);
			var error = Assert.Throws<TlsException>(() => failed.DecryptAeadRecord(tampered, length));
			Assert.Equal(AlertDescription.DecryptionFailed, error.Alert);
		}

		// RFC 5246 section 6.2.3.2: a CBC record is IV || E(plaintext || MAC || padding), the MAC
		// over seq_num || header || plaintext, every padding byte equal to the padding length; the
		// sequence number advances per accepted record, and a bad padding or MAC is bad_record_mac.
		[Fact]
		public void BlockCipherRecordsCheckPaddingAndMacUnderTheSequenceNumber()
		{
			byte[] macKey = Enumerable.Range(0x40, 20).Select(i => (byte)i).ToArray();
			var decryptor = NewBlockDecryptor(macKey);

			for (long sequence = 0; sequence < 2; sequence++)
			{
				byte[] record = CbcRecord(macKey, sequence);
				int end = decryptor.DecryptBlockRecord(record, record.Length);
				Assert.Equal(Plaintext, record.Skip(5).Take(end - 5));
			}

			byte[] tampered = CbcRecord(macKey, 0);
			tampered[tampered.Length - 20] ^= 1;
			var error = Assert.Throws<TlsException>(() => NewBlockDecryptor(macKey).DecryptBlockRecord(tampered, tampered.Length));
			Assert.Equal(AlertDescription.BadRecordMac, error.Alert);
		}

		private static BlockCipherDecryptor NewBlockDecryptor(byte[] macKey)
		{
			var mac = new Rebex.Security.Cryptography.HashProvider(Rebex.Security.Cryptography.HashingAlgorithmId.SHA1);
			mac.SetKey(macKey);
			var aes = Aes.Create();
			aes.Key = Key;
			aes.Mode = CipherMode.CBC;
			aes.Padding = PaddingMode.None;
			return new BlockCipherDecryptor(mac.CreateHashAlgorithm(), aes.CreateDecryptor(Key, new byte[16]), true, TlsProtocol.TLS12);
		}

		private static byte[] CbcRecord(byte[] macKey, long sequence)
		{
			byte[] macInput = AdditionalData(sequence).Concat(Plaintext).ToArray();
			byte[] mac = new HMACSHA1(macKey).ComputeHash(macInput);
			int padding = 15 - (Plaintext.Length + mac.Length) % 16;
			byte[] content = Plaintext.Concat(mac).Concat(Enumerable.Repeat((byte)padding, padding + 1)).ToArray();
			byte[] iv = Enumerable.Range(0x70 + (int)sequence, 16).Select(i => (byte)i).ToArray();
			var aes = Aes.Create();
			aes.Key = Key;
			byte[] fragment = iv.Concat(aes.EncryptCbc(content, iv, PaddingMode.None)).ToArray();
			return new byte[] { 23, 3, 3, (byte)(fragment.Length >> 8), (byte)fragment.Length }.Concat(fragment).ToArray();
		}

		// RFC 5246 section 5, published TLS 1.2 PRF test vector (P_SHA256, "test label").
		[Fact]
		public void Tls12PrfMatchesTheSha256Vector()
		{
			var prf = new CombinedPrfDeriveBytes(SignatureHashAlgorithm.SHA256,
				Convert.FromHexString("9bbe436ba940f017b17652849a71db35"), "test label",
				Convert.FromHexString("a0ba9f936cda311827a6f796ffd5198c"));

			Assert.Equal("e3f229ba727be17b8d122620557cd453c2aab21d07c3d495329b52d4e61edb5a6b301791e90d35c9c9a46b4e14baf9af0fa022f7077def17abfd3797c0564bab4fbc91666e9def9b97fce34f796789baa48082d122ee42c5a72e5a5110fff70187347b66",
				Convert.ToHexString(prf.GetBytes(100)).ToLowerInvariant());
		}

		// RFC 2246 section 5: before TLS 1.2 the master secret takes the MD5 XOR SHA-1 PRF whatever
		// hash is asked for, over the two halves of the secret (sharing the middle byte of an odd
		// length).
		[Fact]
		public void Tls10MasterSecretUsesMd5XorSha1OverTheSecretHalves()
		{
			byte[] secret = Enumerable.Range(1, 47).Select(i => (byte)i).ToArray();
			byte[] seed = Enumerable.Range(100, 64).Select(i => (byte)i).ToArray();

			byte[] master = new LegacyPrfSecretDeriver(secret).Derive((TlsProtocol)0x0301, SignatureHashAlgorithm.SHA256, seed);

			Assert.Equal("79727bcfaff47123a00e49140ad3b239baab466b7a6e64c8af5a834e77a4e5eb52d0e92d796d0b2aed4865ad7a2491f1",
				Convert.ToHexString(master).ToLowerInvariant());
		}

		private static byte[] NewRecord(int room)
		{
			byte[] record = new byte[5 + Plaintext.Length + room];
			record[0] = 23;
			record[1] = 3;
			record[2] = 3;
			record[4] = (byte)Plaintext.Length;
			Plaintext.CopyTo(record, 5);
			return record;
		}

		// seq_num (8 bytes) || type || version || plaintext length (RFC 5246 section 6.2.3.3).
		private static byte[] AdditionalData(long sequence)
		{
			byte[] data = new byte[13];
			for (int i = 0; i < 8; i++) data[i] = (byte)(sequence >> (56 - 8 * i));
			data[8] = 23;
			data[9] = 3;
			data[10] = 3;
			data[12] = (byte)Plaintext.Length;
			return data;
		}

		private static (byte[], byte[]) Seal(byte[] nonce, byte[] additionalData, byte[] plaintext)
		{
			using var gcm = new AesGcm(Key, 16);
			byte[] cipherText = new byte[plaintext.Length];
			byte[] tag = new byte[16];
			gcm.Encrypt(nonce, plaintext, cipherText, tag, additionalData);
			return (cipherText, tag);
		}

		private static byte[] CopyOf(byte[] record, int length) => record.Take(length).Concat(new byte[8]).ToArray();

		/// <summary>
		/// AES-GCM under the record classes' cipher contract: SetKey takes the nonce, SetIv the
		/// additional data; the sealing side appends the tag with Decrypt, the opening side is given
		/// it with Encrypt.
		/// </summary>
		private sealed class Gcm : IEncryptor, IDecryptor
		{
			private readonly AesGcm gcm;
			private readonly bool opening;
			private readonly byte[] tag = new byte[16];
			private byte[] nonce;
			private byte[] additionalData;

			public Gcm(byte[] key, bool opening)
			{
				gcm = new AesGcm(key, 16);
				this.opening = opening;
			}

			public int InputBlockSize => 16;

			public void SetKey(byte[] key) => nonce = (byte[])key.Clone();

			public void SetIv(byte[] iv) => additionalData = (byte[])iv.Clone();

			public int TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
			{
				byte[] output = new byte[inputCount];
				if (opening)
					gcm.Decrypt(nonce, inputBuffer.AsSpan(inputOffset, inputCount), tag, output, additionalData);
				else
					gcm.Encrypt(nonce, inputBuffer.AsSpan(inputOffset, inputCount), output, tag, additionalData);
				output.CopyTo(outputBuffer, outputOffset);
				return inputCount;
			}

			public void Encrypt(byte[] buffer, int offset, int count) => Array.Copy(buffer, offset, tag, 0, count);

			public int Decrypt(byte[] buffer, int offset)
			{
				tag.CopyTo(buffer, offset);
				return tag.Length;
			}

			public void Dispose() => gcm.Dispose();
		}
	}
}
