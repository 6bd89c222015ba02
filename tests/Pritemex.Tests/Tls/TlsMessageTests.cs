using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Xunit;

namespace Pritemex.Tests.Tls
{
    // TLS 1.3 handshake messages (RFC 8446 section 4): a 1-byte type and a 24-bit length before the
    // body, written by the message serializers and read back through the dispatching deserializer
    // that picks the reader by the message type, as the handshake layer registers them.
    public class TlsMessageTests
    {
        private static DispatchingDeserializer CreateDeserializer()
        {
            var rules = new ExtensionRules2();
            var pool = new BigEndianReaderPool();
            return new DispatchingDeserializer(
                new ConcurrentDictionary<HandshakeType, IMessageDeserializer>(new Dictionary<HandshakeType, IMessageDeserializer>
                {
                    { HandshakeType.ClientHello, new ServerHelloReader(rules, pool) },
                    { HandshakeType.EncryptedExtensions, new ExtensionBlockDeserializer(rules, pool) },
                }),
                rules, pool);
        }

        [Fact]
        public void ClientHelloIsFramedAndParsedBack()
        {
            var random = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            var sessionId = Enumerable.Range(100, 32).Select(i => (byte)i).ToArray();
            Extension versions = new SupportedVersionsExtension((Segment<ProtocolVersion>)new[] { ProtocolVersion.Tls13 }, HandshakeType.ClientHello);
            Extension groups = new NamedGroupsExtension((Segment<NamedGroup>)new[] { NamedGroup.X25519 });
            // The message keeps the legacy session id under SessionId and the
            // compression methods under CompressionMethods, as its reader builds it.
            var hello = new ClientHelloMessage(ProtocolVersion.Tls12, random, sessionId,
                (Segment<ushort>)new ushort[] { 0x1301, 0x1302 }, new byte[] { 0 }, new[] { versions, groups });

            var wire = new ClientHelloWriter().Serialize(hello).ToArray();

            Assert.Equal(1, wire[0]);
            Assert.Equal(wire.Length - 4, wire[1] << 16 | wire[2] << 8 | wire[3]);
            // legacy_version, random, then the session id with its 1-byte length.
            Assert.Equal(new byte[] { 0x03, 0x03 }, wire.Skip(4).Take(2).ToArray());
            Assert.Equal(32, wire[38]);
            Assert.Equal(sessionId, wire.Skip(39).Take(32).ToArray());

            var parsed = CreateDeserializer().Parse(wire);
            var message = (ClientHelloMessage)parsed.Message.GetValue();
            Assert.Equal(0, parsed.RawBytes.Count);
            Assert.Equal(random, message.Random.ToArray());
            Assert.Equal(sessionId, message.SessionId.ToArray());
            Assert.Equal(new ushort[] { 0x1301, 0x1302 }, message.CipherSuites.ToArray());
            Assert.Equal(new[] { ExtensionType.SupportedVersions, ExtensionType.SupportedGroups }, message.Extensions.Select(e => e.Type).ToArray());
            Assert.Equal(new[] { NamedGroup.X25519 }, message.GetExtensions(ExtensionType.SupportedGroups).Single().As<NamedGroupsExtension>().Groups.ToArray());
        }

        [Fact]
        public void HandshakeMessageCutShortIsAProtocolViolation()
        {
            // A known message whose body ends before its length (it would span a key change).
            var hello = new ClientHelloMessage(ProtocolVersion.Tls12, new byte[32], new byte[0],
                (Segment<ushort>)new ushort[] { 0x1301 }, new byte[] { 0 }, new Extension[] { new NamedGroupsExtension((Segment<NamedGroup>)new[] { NamedGroup.X25519 }) });
            var wire = new ClientHelloWriter().Serialize(hello).ToArray();

            var error = Assert.Throws<ProtocolViolationException>(() => CreateDeserializer().Parse(wire.Take(wire.Length - 1).ToArray()));
            Assert.Equal(AlertDescription3.UnexpectedMessage, error.Alert.GetValue().Description);
        }

        [Fact]
        public void ExtensionNotAllowedInTheMessageIsRejected()
        {
            // post_handshake_auth may stand only in a ClientHello (RFC 8446 section 4.2).
            var message = new EncryptedExtensionsMessage(new Extension[] { new PostHandshakeAuthExtension() });
            var wire = new ExtensionBlockSerializer().Serialize(message).ToArray();

            Assert.Throws<TlsProtocolException>(() => CreateDeserializer().Parse(wire));
        }
    }
}
