using System.Text;
using Xunit;

namespace Pritemex.Tests.Ssh
{
    /// <summary>
    /// The SSH client's channel messages (RFC 4254) on the wire: written and read back over the
    /// message base and reader they are built on.
    /// </summary>
    public class ClientChannelMessageTests
    {
        [Fact]
        public void WindowAdjust_WritesAndReadsTheRfcLayout_AndRefusesAnotherType()
        {
            byte[] wire = { 93, 0, 0, 0, 7, 0, 0, 0x80, 0 };
            Assert.Equal(wire, new ChannelWindowAdjustMessage(7, 0x8000).Serialize(Encoding.ASCII));

            var read = new ChannelWindowAdjustMessage(wire, 0, wire.Length, Encoding.ASCII);
            Assert.Equal(7u, read.RecipientChannel);
            Assert.Equal(0x8000u, read.BytesToAdd);

            byte[] data = { 94, 0, 0, 0, 7 };
            var ex = Assert.Throws<Rebex.Net.SshException>(() => new ChannelWindowAdjustMessage(data, 0, data.Length, Encoding.ASCII));
            Assert.Equal("Unexpected packet 94.", ex.Message);
        }

        [Fact]
        public void Data_WritesOnlyTheGivenSlice()
        {
            byte[] payload = { 1, 2, 3, 4, 5 };
            Assert.Equal(new byte[] { 94, 0, 0, 0, 1, 0, 0, 0, 3, 3, 4, 5 }, new ChannelDataMessage(1, payload, 2, 3).Serialize(Encoding.ASCII));
        }

        [Fact]
        public void Request_ExitStatusAndExitSignal_ReachTheHandler()
        {
            var handler = new Handler();
            byte[] status = new ChannelRequestMessage(3, "exit-status", false, Encoding.ASCII, 2u).Serialize(Encoding.ASCII);
            Assert.Equal(new byte[] { 98, 0, 0, 0, 3, 0, 0, 0, 11 }, status[..9]);
            new ChannelRequestMessage(status, 0, status.Length, Encoding.ASCII).Dispatch(handler);
            Assert.Equal(2u, handler.ExitStatus);

            // RFC 4254 6.10: string "exit-signal", boolean FALSE, string signal name without "SIG",
            // boolean core dumped, string error message, string language tag.
            byte[] signal = { 98, 0, 0, 0, 3, 0, 0, 0, 11, (byte)'e', (byte)'x', (byte)'i', (byte)'t', (byte)'-', (byte)'s', (byte)'i', (byte)'g', (byte)'n', (byte)'a', (byte)'l', 0,
                0, 0, 0, 4, (byte)'K', (byte)'I', (byte)'L', (byte)'L', 1, 0, 0, 0, 2, (byte)'h', (byte)'i', 0, 0, 0, 0 };
            var request = new ChannelRequestMessage(signal, 0, signal.Length, Encoding.ASCII);
            Assert.Equal("exit-signal", request.RequestType);
            request.Dispatch(handler);
            Assert.Equal(("KILL", true, "hi"), handler.Signal);
        }

        private class Handler : IChannelRequestHandler
        {
            public uint? ExitStatus;
            public (string, bool, string) Signal;

            public void OnExitStatus(uint exitStatus) => ExitStatus = exitStatus;

            public void OnExitSignal(string signalName, bool coreDumped, string errorMessage) => Signal = (signalName, coreDumped, errorMessage);
        }
    }
}
