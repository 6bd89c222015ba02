using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace Pritemex.Tests.Tls
{
    // The TLS record layer (RFC 8446 section 5.1): content type, legacy_record_version 0x0303 and
    // a 2-byte length before each fragment, and no fragment longer than 2^14 bytes.
    public class TlsRecordTests
    {
        [Fact]
        public void PlainDataIsSplitIntoRecordsOfAtMost16384Bytes()
        {
            var data = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();
            var counter = new RecordCounter2();

            var result = new RecordSerializer(new RandomSource()).Serialize(data, ContentType.Handshake, Optional<CipherParameters2>.None, counter);

            Assert.True(result.IsSuccess);
            var wire = result.Value.Payload.ToArray();
            Assert.Equal(2ul, result.Value.SequenceNumber);
            Assert.Equal(5 + 16384 + 5 + 3616, wire.Length);
            Assert.Equal(new byte[] { 22, 0x03, 0x03, 0x40, 0x00 }, wire.Take(5).ToArray());
            Assert.Equal(data.Take(16384).ToArray(), wire.Skip(5).Take(16384).ToArray());
            Assert.Equal(new byte[] { 22, 0x03, 0x03, 0x0E, 0x20 }, wire.Skip(5 + 16384).Take(5).ToArray());
            Assert.Equal(data.Skip(16384).ToArray(), wire.Skip(10 + 16384).ToArray());
        }

        [Fact]
        public void ProtectedRecordHidesItsTypeInsideTheCiphertext()
        {
            // RFC 8446 section 5.2: TLSInnerPlaintext is the content and then its real type; the
            // outer header says application_data and is the AEAD's additional data; the nonce is
            // the write IV XOR the sequence number.
            var key = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
            var iv = Enumerable.Range(0x40, 12).Select(i => (byte)i).ToArray();
            var encryptor = new ClientEncryptor(CipherSuite.Aes128GcmSha256, new ClientWriteKey(key, new CipherSettings(128)));
            encryptor.Initialize(iv);
            var data = new byte[] { 1, 2, 3, 4, 5 };

            var result = new RecordSerializer(new RandomSource()).Serialize(data, ContentType.Handshake, encryptor, new RecordCounter2());

            var wire = result.Value.Payload.ToArray();
            Assert.Equal(new byte[] { 23, 0x03, 0x03, 0x00, 6 + 16 }, wire.Take(5).ToArray());
            var plain = new byte[6];
            using (var aes = new AesGcm(key, 16))
                aes.Decrypt(iv, wire.Skip(5).Take(6).ToArray(), wire.Skip(11).ToArray(), plain, wire.Take(5).ToArray());
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 22 }, plain);
        }
    }
}
