using System.Linq;
using Xunit;

namespace Pritemex.Tests.Tls
{
    // The TLS record layer (RFC 8446 section 5.1): content type, legacy_record_version 0x0303 and
    // a 2-byte length before each fragment, no fragment longer than 2^14 bytes, and the reader
    // leaving the bytes after a record for the next one.
    public class TlsRecordTests
    {
        /// <summary>
        /// Sixteen key bytes give the AES-128 key of the suite, and the twelve IV bytes are the GCM
        /// nonce length. The decryptor below takes the same pair, so it reads what WriteProtected
        /// writes.
        /// </summary>
        private static readonly byte[] Key = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
        private static readonly byte[] Iv = Enumerable.Range(0x40, 12).Select(i => (byte)i).ToArray();

        /// <summary>
        /// A fresh encryptor and counter are made on each call, so every protected record here is
        /// written under sequence number 0.
        /// </summary>
        private static byte[] WriteProtected(byte[] data)
        {
            var encryptor = new ClientEncryptor(CipherSuite.Aes128GcmSha256, new ClientWriteKey(Key, new CipherSettings(128)));
            encryptor.Initialize(Iv);
            return new RecordSerializer(new RandomSource()).Serialize(data, ContentType.Handshake, encryptor, new RecordCounter2()).Value.Payload.ToArray();
        }

        private static ClientDecryptor CreateDecryptor()
        {
            var decryptor = new ClientDecryptor(CipherSuite.Aes128GcmSha256, new ClientWriteKey(Key, new CipherSettings(128)));
            decryptor.Initialize(Iv);
            return decryptor;
        }

        [Fact]
        public void PlainDataIsSplitIntoRecordsOfAtMost16384Bytes()
        {
            // 20000 bytes is 16384 + 3616, so the data fills one record and spills into a second.
            var data = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();
            var counter = new RecordCounter2();

            var result = new RecordSerializer(new RandomSource()).Serialize(data, ContentType.Handshake, Optional<CipherParameters2>.None, counter);

            Assert.True(result.IsSuccess);
            var wire = result.Value.Payload.ToArray();
            // One step per record written: two records leave the counter at 2.
            Assert.Equal(2ul, result.Value.SequenceNumber);
            // Each of the two fragments carries its own 5-byte header.
            Assert.Equal(5 + 16384 + 5 + 3616, wire.Length);
            // 22 is the handshake content type, and 0x40 0x00 is the length 16384, the most a
            // fragment may hold.
            Assert.Equal(new byte[] { 22, 0x03, 0x03, 0x40, 0x00 }, wire.Take(5).ToArray());
            Assert.Equal(data.Take(16384).ToArray(), wire.Skip(5).Take(16384).ToArray());
            // 0x0E 0x20 is 3616, the rest of the data.
            Assert.Equal(new byte[] { 22, 0x03, 0x03, 0x0E, 0x20 }, wire.Skip(5 + 16384).Take(5).ToArray());
            Assert.Equal(data.Skip(16384).ToArray(), wire.Skip(10 + 16384).ToArray());
        }

        [Fact]
        public void ProtectedRecordIsReadBackAndTheBytesAfterItKept()
        {
            var decryptor = CreateDecryptor();
            var written = WriteProtected(new byte[] { 1, 2, 3 });
            // The three extra bytes are the start of a next header, so the reader must hand them
            // back untouched.
            var input = written.Concat(new byte[] { 23, 3, 3 }).ToArray();
            var reader = new RecordDeserializer(new BigEndianReaderPool());
            var counter = new RecordCounter2();

            var result = reader.Deserialize(input, Optional<FragmentInfo>.None, decryptor, counter);

            Assert.True(result.IsSuccess);
            Assert.Equal(ProtectionKind.Parsed, result.Value.RecordType);
            Assert.Equal(ContentType.Handshake, result.Value.ContentType);
            Assert.Equal(new byte[] { 1, 2, 3 }, result.Value.Remaining.ToArray());
            Assert.Equal(new byte[] { 23, 3, 3 }, result.Value.FragmentStart.ToArray());
            // Only the record that was read advances the counter. The cut-short header after it
            // does not.
            Assert.Equal(1ul, counter.Current);

            // The three bytes left are a header cut short: nothing is read until more arrive.
            var rest = reader.Deserialize(result.Value.FragmentStart, Optional<FragmentInfo>.None, decryptor, counter);
            Assert.Equal(ProtectionKind.NeedMoreData, rest.Value.RecordType);
            Assert.Equal(new byte[] { 23, 3, 3 }, rest.Value.FragmentStart.ToArray());
        }

        [Fact]
        public void ProtectedRecordIsReportedAsReceived()
        {
            var written = WriteProtected(new byte[] { 1, 2, 3 });

            var result = new RecordDeserializer(new BigEndianReaderPool()).Deserialize(written, Optional<FragmentInfo>.None, CreateDecryptor(), new RecordCounter2());

            // The whole record, header and protected fragment, not the header and 3 plaintext bytes.
            Assert.Equal(written, result.Value.Data.ToArray());
        }

    }
}
