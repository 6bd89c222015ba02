using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Rebex.Net
{
	/// <summary>
	/// Makes the sockets a connection is opened over. No proxy server is set on it (no caller sets
	/// one), so each socket connects straight to the host.
	/// </summary>
	public class Proxy : ISocketFactory
	{
		public ILogWriter LogWriter { get; set; }

		/// <summary>
		/// A copy of this factory, so a caller can give it its own log writer.
		/// </summary>
		internal Proxy Clone()
		{
			return new Proxy { LogWriter = LogWriter };
		}

		public Endpoint CreateSocket()
		{
			return new DirectSocket();
		}

		/// <summary>
		/// A TCP socket connected straight to the host.
		/// </summary>
		private sealed class DirectSocket : Endpoint
		{
			private Socket socket;
			private int timeout = -1;

			public int Timeout
			{
				get { return timeout; }
				set
				{
					timeout = value;
					if (socket != null)
						ApplyTimeout(socket);
				}
			}

			public EndPoint LocalEndPoint => socket?.LocalEndPoint;

			public EndPoint RemoteEndPoint => socket?.RemoteEndPoint;

			public bool Connected => socket != null && socket.Connected;

			public bool Poll(int microSeconds, PollMode mode)
			{
				return socket.Poll(microSeconds, (SelectMode)(int)mode);
			}

			public void Connect(EndPoint remoteEP)
			{
				if (remoteEP == null)
					throw new ArgumentNullException("remoteEP");
				if (remoteEP is DnsEndPoint dns)
				{
					Connect(dns.Host, dns.Port);
					return;
				}
				var s = new Socket(remoteEP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				ApplyTimeout(s);
				try
				{
					s.Connect(remoteEP);
				}
				catch
				{
					s.Close();
					throw;
				}
				socket = s;
			}

			public void Connect(string serverName, int serverPort)
			{
				// The addresses are tried in turn (IPv4 first); the last failure is reported.
				IList<IPAddress> addresses = SocketHelpers.ResolveHostAddresses(serverName, serverPort);
				Exception last = null;
				foreach (IPAddress address in addresses)
				{
					try
					{
						Connect(new IPEndPoint(address, serverPort));
						return;
					}
					catch (SocketException ex)
					{
						last = ex;
					}
				}
				throw last;
			}

			public int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
			{
				return socket.Send(buffer, offset, size, socketFlags);
			}

			public int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
			{
				return socket.Receive(buffer, offset, size, socketFlags);
			}

			public void Shutdown(SocketShutdown how)
			{
				socket.Shutdown(how);
			}

			public void Close()
			{
				socket?.Close();
			}

			private void ApplyTimeout(Socket s)
			{
				// Socket takes 0 for no limit where Endpoint takes -1.
				int value = timeout < 0 ? 0 : timeout;
				s.SendTimeout = value;
				s.ReceiveTimeout = value;
			}
		}
	}
}
