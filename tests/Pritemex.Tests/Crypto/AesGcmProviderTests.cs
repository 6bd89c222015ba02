using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Rebex.Net;
using Xunit;

namespace Pritemex.Tests.Crypto
{
	/// <summary>
	/// AesGcmProvider under the TLS 1.2 AES-GCM record ciphers (RFC 5288), checked against .NET's AesGcm.
	/// </summary>
	public class AesGcmProviderTests
	{
		[Fact]
		public void RecordSealedByProviderMatchesAesGcmAndOpensOnlyUntampered()
		{
			byte[] key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
			byte[] salt = { 0xca, 0xfe, 0xba, 0xbe };
			byte[] plain = Encoding.ASCII.GetBytes("hello, record");
			ICipherFactory factory = AesGcmProvider.Create();

			// After encryption the record holds a 5-byte header, an 8-byte explicit nonce, the
			// ciphertext and a 16-byte tag: 5 + 8 + 13 + 16 = 42 bytes for this text.
			byte[] record = new byte[5 + plain.Length + 8 + 16];
			// Type 23 is application data and 3,3 is TLS 1.2. The text is shorter than 256 bytes,
			// so the length fits in the low byte.
			record[0] = 23; record[1] = 3; record[2] = 3; record[4] = (byte)plain.Length;
			plain.CopyTo(record, 5);
			int end = new AeadRecordEncryptor(factory.CreateDecryptor(key, new CipherParameters(16, 16)), salt)
				.EncryptAeadRecord(record, 5 + plain.Length);

			// nonce = salt || explicit nonce (sequence 0), additional data = sequence || type, version, length
			byte[] nonce = salt.Concat(new byte[8]).ToArray();
			// The length in the additional data is the plaintext length, not the length of the
			// sealed record.
			byte[] aad = new byte[8].Concat(new byte[] { 23, 3, 3, 0, (byte)plain.Length }).ToArray();
			byte[] cipher = new byte[plain.Length];
			byte[] tag = new byte[16];
			using (var gcm = new AesGcm(key, 16))
				gcm.Encrypt(nonce, plain, cipher, tag, aad);
			Assert.Equal(record.Length, end);
			Assert.Equal(new byte[8], record.Skip(5).Take(8));
			Assert.Equal(cipher.Concat(tag), record.Skip(13));

			// The copy is taken before decryption, because decryption overwrites the record in
			// place.
			byte[] tampered = (byte[])record.Clone();
			int plainEnd = new AeadRecordDecryptor(factory.CreateEncryptor(key, new CipherParameters(16, 16)), salt)
				.DecryptAeadRecord(record, end);
			Assert.Equal(plain, record.Skip(5).Take(plainEnd - 5));

			// Byte 20 lies in the ciphertext, which runs from offset 13 to offset 25.
			tampered[20] ^= 1;
			Assert.Throws<TlsException>(() => new AeadRecordDecryptor(factory.CreateEncryptor(key, new CipherParameters(16, 16)), salt)
				.DecryptAeadRecord(tampered, end));
		}
	}
}
