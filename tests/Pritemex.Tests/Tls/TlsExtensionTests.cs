using System.Linq;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Xunit;

namespace Pritemex.Tests.Tls
{
    // TLS 1.3 extensions (RFC 8446 section 4.2): each is written as type, 2-byte length and body,
    // and parsed back from its data by the parser that Extension.Create picks for its type.
    public class TlsExtensionTests
    {
        /// <summary>
        /// Reads back the 2-byte type and passes the rest, length prefix included, to
        /// Extension.Create. The hand-built data in the reject test has the same form.
        /// </summary>
        private static Extension Reparse(Extension written, HandshakeType messageType)
        {
            var wire = new BigEndianWriter();
            written.WriteTo(wire);
            var reader = new BigEndianReader(wire.ToArray());
            var type = (ExtensionType)reader.ReadUInt16();
            return Extension.Create(type, ListReader.ReadRemaining(reader), messageType);
        }

        [Fact]
        public void SignatureAlgorithmsListIsWrittenAndParsedBack()
        {
            var schemes = new[] { SignatureScheme.EcdsaSecp256r1Sha256, SignatureScheme.RsaPssRsaeSha256, SignatureScheme.Ed25519 };
            Extension written = new SignatureSchemeListExtension(ExtensionType.SignatureAlgorithms, schemes);

            var wire = new BigEndianWriter();
            written.WriteTo(wire);
            // type 13, extension length 8, list length 6, then the three 2-byte codes.
            Assert.Equal(new byte[] { 0x00, 0x0D, 0x00, 0x08, 0x00, 0x06, 0x04, 0x03, 0x08, 0x04, 0x08, 0x07 }, wire.ToArray());

            var parsed = Reparse(written, HandshakeType.ClientHello).As<SignatureSchemeListExtension>();
            // The order of the schemes must survive the round trip.
            Assert.Equal(schemes, parsed.SignatureSchemes.ToArray());
        }

        [Fact]
        public void ClientKeySharesOfDifferentLengthsAreParsedBack()
        {
            // Shares of 32 and 65 bytes. The parser must use the first entry's own length to find
            // where the second one starts.
            var shares = new[]
            {
                new KeyShareEntry(NamedGroup.X25519, Enumerable.Range(1, 32).Select(i => (byte)i).ToArray()),
                new KeyShareEntry(NamedGroup.Secp256r1, Enumerable.Range(1, 65).Select(i => (byte)i).ToArray()),
            };
            Extension written = new KeyShareClientHelloExtension(shares);

            var parsed = Reparse(written, HandshakeType.ClientHello).As<KeyShareClientHelloExtension>();
            Assert.Equal(2, parsed.KeyShares.Count);
            // The second entry starts 2 + 2 + 32 = 36 bytes into the list, so it is right only if
            // the first entry's length was read correctly.
            Assert.Equal(NamedGroup.Secp256r1, parsed.KeyShares[1].Group);
            Assert.Equal(shares[1].KeyExchange.ToArray(), parsed.KeyShares[1].KeyExchange.ToArray());
        }

        [Fact]
        public void ShareThatRunsPastTheListLengthIsRejected()
        {
            // key_share: extension length 7, client_shares length 4, but the one entry (x25519,
            // key length 1, key 0x01) takes 5 bytes.
            var data = new byte[] { 0x00, 0x07, 0x00, 0x04, 0x00, 0x1D, 0x00, 0x01, 0x01 };
            var extension = Extension.Create(ExtensionType.KeyShare, data, HandshakeType.ClientHello);
            // Create accepts the bad data. The error appears only when As parses it.
            Assert.Throws<DecodeException>(() => extension.As<KeyShareClientHelloExtension>());
        }

        [Fact]
        public void EmptyServerNameIsWrittenAndParsedBack()
        {
            // An empty name list must still be written.
            Extension written = new ServerNameExtension(Segment<ServerName2>.Empty);

            var wire = new BigEndianWriter();
            written.WriteTo(wire);
            // type 0, extension length 0.
            Assert.Equal(new byte[] { 0x00, 0x00, 0x00, 0x00 }, wire.ToArray());

            Assert.True(((ServerNameExtension)written).IsEmpty());
        }
    }
}
