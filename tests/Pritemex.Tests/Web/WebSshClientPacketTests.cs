using System.Text;
using Xunit;

namespace Pritemex.Tests.Web
{
    /// <summary>
    /// Web part's SSH client messages (RFC 4253 section 11, RFC 4252), built in the web project over
    /// the server's message base, reader and error codes.
    /// </summary>
    public class WebSshClientPacketTests
    {
        [Fact]
        public void IgnoreAndDebug_FollowTheRfcLayout_AndRefuseAnotherType()
        {
            // Message type 2 is SSH_MSG_IGNORE, followed by the data as an SSH string: a 4-byte
            // big-endian length of 3, then the bytes.
            byte[] ignore = { 2, 0, 0, 0, 3, 0xAA, 0xBB, 0xCC };
            Assert.Equal(ignore, new IgnoreMessage(new byte[] { 0xAA, 0xBB, 0xCC }).Serialize(Encoding.ASCII));

            // Type 4 is SSH_MSG_DEBUG: always_display true, the string "hi", then an empty
            // language tag of length 0.
            byte[] debug = { 4, 1, 0, 0, 0, 2, (byte)'h', (byte)'i', 0, 0, 0, 0 };
            Assert.Equal("hi", new DebugMessage(debug, 0, debug.Length, Encoding.ASCII).Message);

            // Bytes of another message type are refused, and the message names that type.
            var ex = Assert.Throws<Rebex.Net.SshException>(() => new DebugMessage(ignore, 0, ignore.Length, Encoding.ASCII));
            Assert.Equal("Unexpected packet 2.", ex.Message);
        }

        [Fact]
        public void PasswordRequest_FollowsTheRfc4252Layout()
        {
            // Type 50 is SSH_MSG_USERAUTH_REQUEST: user, service, method "password", the boolean
            // FALSE (no password change), then the password.
            byte[] expected = { 50, 0, 0, 0, 1, (byte)'u', 0, 0, 0, 14, (byte)'s', (byte)'s', (byte)'h', (byte)'-', (byte)'c', (byte)'o', (byte)'n', (byte)'n', (byte)'e', (byte)'c', (byte)'t', (byte)'i', (byte)'o', (byte)'n',
                0, 0, 0, 8, (byte)'p', (byte)'a', (byte)'s', (byte)'s', (byte)'w', (byte)'o', (byte)'r', (byte)'d', 0, 0, 0, 0, 2, (byte)'p', (byte)'w' };
            Assert.Equal(expected, new UserAuthRequestPacket("ssh-connection", "u", "pw", Encoding.ASCII).Serialize(Encoding.ASCII));
        }
    }
}
