using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Pritemex.Tests.Tls
{
	/// <summary>
	/// The TLS 1.3 record layer (RFC 8446 section 5) through RecordSerializer and
	/// RecordDeserializer with the record protection the key schedule installs.
	/// </summary>
	public class RecordLayerTests
	{
		private static readonly byte[] KeyBytes = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
		private static readonly byte[] IvBytes = Enumerable.Range(0x30, 12).Select(i => (byte)i).ToArray();
		private static readonly byte[] Message = Encoding.ASCII.GetBytes("encrypted extensions");

		// Section 5.2: a protected record is 23 0303 length || AEAD(content || type), sealed under
		// nonce = IV XOR sequence number with the header as additional data, the tag after the
		// ciphertext; the reader gets content and type back, record after record, and a changed
		// byte is bad_record_mac.
		[Fact]
		public void ProtectedRecordsMatchAesGcmAndReadBack()
		{
			var provider = new LogSink();
			var key = new MacKey((Segment<byte>)KeyBytes, provider.GetCipherSettings(CipherSuite.Aes128GcmSha256));
			var iv = new CipherKey((Segment<byte>)IvBytes, provider.GetIvLength(CipherSuite.Aes128GcmSha256));
			ServerEncryptor encryptor = provider.CreateEncryptor(CipherSuite.Aes128GcmSha256, key);
			encryptor.Initialize(iv);
			ServerDecryptor decryptor = provider.CreateDecryptor(CipherSuite.Aes128GcmSha256, key);
			decryptor.Initialize(iv);
			var writeCounter = new RecordCounter2();
			var readCounter = new RecordCounter2();
			var serializer = new RecordSerializer(new RandomSource());
			var deserializer = new RecordDeserializer(new BigEndianReaderPool());

			byte[] first = null;
			for (int sequence = 0; sequence < 2; sequence++)
			{
				AsyncResult<SerializedRecord> written = serializer.Serialize((Segment<byte>)Message, ContentType.Handshake, (CipherParameters2)encryptor, writeCounter);
				Assert.True(written.IsSuccess);
				byte[] record = written.Value.Payload.ToArray();
				first ??= record;

				byte[] nonce = (byte[])IvBytes.Clone();
				nonce[11] ^= (byte)sequence;
				byte[] inner = Message.Concat(new byte[] { (byte)ContentType.Handshake }).ToArray();
				byte[] expected = new byte[inner.Length];
				byte[] tag = new byte[16];
				using (var gcm = new AesGcm(KeyBytes, 16))
					gcm.Encrypt(nonce, inner, expected, tag, record.Take(5).ToArray());
				Assert.Equal(new byte[] { 23, 3, 3, 0, (byte)(inner.Length + 16) }, record.Take(5));
				Assert.Equal(expected.Concat(tag), record.Skip(5));

				AsyncResult<DeserializeRecordResult> read = deserializer.Deserialize((Segment<byte>)record, Optional<FragmentInfo>.None, (RecordCipherContext)decryptor, readCounter);
				Assert.True(read.IsSuccess);
				Assert.Equal(ContentType.Handshake, read.Value.ContentType);
				Assert.Equal(Message, read.Value.Remaining.ToArray());
			}

			byte[] tampered = (byte[])first.Clone();
			tampered[7] ^= 1;
			ServerDecryptor fresh = provider.CreateDecryptor(CipherSuite.Aes128GcmSha256, key);
			fresh.Initialize(iv);
			AsyncResult<DeserializeRecordResult> failed = deserializer.Deserialize((Segment<byte>)tampered, Optional<FragmentInfo>.None, (RecordCipherContext)fresh, new RecordCounter2());
			Assert.True(failed.IsError);
			Assert.Equal(AlertDescription3.BadRecordMac, failed.Error.Alert.GetValue().Description);
		}
	}
}
