using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Rebex.Security.Cryptography;
using Xunit;

namespace Pritemex.Tests.Tls
{
	/// <summary>
	/// The transport under TLS (a socket presented as a channel and a channel presented as
	/// a socket) and the resumption ticket's timing rules (RFC 8446 section 4.6.1).
	/// </summary>
	public class TlsTransportTests
	{
		// The server's ticket_lifetime is capped at seven days, the client's obfuscated_ticket_age
		// is its ticket age in milliseconds plus ticket_age_add modulo 2^32, and the ticket is
		// expired from the instant it reaches its end.
		[Fact]
		public void TicketLifetimeIsCappedAtSevenDaysAndTheAgeIsObfuscatedModulo2To32()
		{
			var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			var session = new SessionId(1, AlertLevel.Client, new ChainHolder(Optional<Rebex.Security.Certificates.CertificateChain>.None, Optional<Rebex.Security.Certificates.CertificateChain>.None), Segment<ServerName2>.Empty, HashingAlgorithmId.SHA256, Optional<SessionTicket>.None);
			var psk = new PreSharedKey2((Segment<byte>)new byte[32]);

			var longTicket = new SessionTicket(new NewSessionTicket(900000, 4294967290, (Segment<byte>)new byte[1], (Segment<byte>)new byte[] { 1, 2 }), session, psk, () => now);
			Assert.Equal(now.AddDays(7), longTicket.ValidTo);

			var start = now;
			now = start.AddMilliseconds(5000);
			Assert.Equal(4994u, longTicket.ObfuscatedAge);

			var shortTicket = new SessionTicket(new NewSessionTicket(60, 0, (Segment<byte>)new byte[1], (Segment<byte>)new byte[] { 3 }), session, psk, () => now);
			now = now.AddSeconds(59);
			Assert.False(shortTicket.IsExpired);
			now = now.AddSeconds(1);
			Assert.True(shortTicket.IsExpired);
		}

		// SocketChannel (a channel over a Socket) under ChannelSocketStream (that channel as a
		// socket) under SocketChannel2 (that socket as a channel again): a poll starts a read that
		// the next receives hand out in order, a write reaches the peer, and the peer's close reads
		// as end of stream.
		[Fact]
		public void ChannelAndSocketAdaptersCarryDataBothWaysInOrder()
		{
			using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
			listener.Listen(1);
			using var peer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			peer.Connect(listener.LocalEndPoint);
			Socket accepted = listener.Accept();

			var stream = new ChannelSocketStream(new SocketChannel(accepted), accepted.LocalEndPoint, accepted.RemoteEndPoint);
			var channel = new SocketChannel2(stream);

			peer.Send(Encoding.ASCII.GetBytes("hello world"));
			Assert.True(((ISelectable)stream).Poll(5000000));

			var buffer = new byte[5];
			Assert.Equal(5, stream.Receive(buffer, 0, 5, SocketFlags.None));
			Assert.Equal("hello", Encoding.ASCII.GetString(buffer));
			var rest = new byte[64];
			int count = channel.ReadAsync(new ArraySegment<byte>(rest)).Result;
			Assert.Equal(" world", Encoding.ASCII.GetString(rest, 0, count));

			Assert.Equal(4, channel.WriteAsync(new ArraySegment<byte>(Encoding.ASCII.GetBytes("pong"))).Result);
			var received = new byte[4];
			Assert.Equal(4, peer.Receive(received));
			Assert.Equal("pong", Encoding.ASCII.GetString(received));

			peer.Shutdown(SocketShutdown.Send);
			Assert.Equal(0, channel.ReadAsync(new ArraySegment<byte>(rest)).Result);
			channel.Dispose();
		}

		// A peer that closes before the buffer is full ends ReadExactlyAsync with end of stream
		// instead of leaving it reading zero bytes for ever.
		[Fact]
		public void ReadExactlyEndsWhenThePeerClosesEarly()
		{
			using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
			listener.Listen(1);
			using var peer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			peer.Connect(listener.LocalEndPoint);
			using var channel = new SocketChannel(listener.Accept());

			peer.Send(Encoding.ASCII.GetBytes("abc"));
			peer.Shutdown(SocketShutdown.Send);
			var task = System.Threading.Tasks.Task.Run(() => channel.ReadExactlyAsync((Segment<byte>)new byte[10]));
			var error = Assert.Throws<AggregateException>(() => task.Wait(5000));
			Assert.IsType<System.IO.EndOfStreamException>(error.InnerException);
		}
	}
}
