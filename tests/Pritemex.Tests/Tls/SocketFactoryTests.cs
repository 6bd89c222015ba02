using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Pritemex.Tests.Tls
{
	/// <summary>
	/// The socket factory under the TLS sockets (SocketHelpers over Proxy) connects to a
	/// host given by name and carries data both ways (loopback only).
	/// </summary>
	public class SocketFactoryTests
	{
		[Fact]
		public void FactorySocketConnectsByNameAndCarriesData()
		{
			// Port 0 lets the system pick a free port.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			try
			{
				int port = ((IPEndPoint)listener.LocalEndpoint).Port;
				Endpoint socket = SocketHelpers.CreateProxySocketFactory(null, null).CreateSocket();
				// A timeout so a failed connect or receive ends the test instead of hanging it.
				socket.Timeout = 10000;
				// Connects by name, so the factory must resolve "localhost" to the address of the
				// IPv4 loopback listener.
				socket.Connect("localhost", port);
				using (Socket peer = listener.AcceptSocket())
				{
					Assert.True(socket.Connected);
					// The socket's remote end must be the connection the listener accepted.
					Assert.Equal(peer.LocalEndPoint, socket.RemoteEndPoint);

					Assert.Equal(5, socket.Send(Encoding.ASCII.GetBytes("hello"), 0, 5, SocketFlags.None));
					var received = new byte[5];
					int count = 0;
					// A receive may return fewer bytes, so the loop runs until all five have
					// arrived.
					while (count < 5)
						count += peer.Receive(received, count, 5 - count, SocketFlags.None);
					Assert.Equal("hello", Encoding.ASCII.GetString(received));

					peer.Send(Encoding.ASCII.GetBytes("world"));
					var reply = new byte[5];
					count = 0;
					while (count < 5)
						count += socket.Receive(reply, count, 5 - count, SocketFlags.None);
					Assert.Equal("world", Encoding.ASCII.GetString(reply));
				}
				socket.Close();
			}
			finally
			{
				listener.Stop();
			}
		}
	}
}
