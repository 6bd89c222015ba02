using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Rebex;

/// <summary>
/// Listens on one local endpoint and hands each accepted connection to its service on a thread
/// of its own.
/// </summary>
internal class Listener : IDisposable
{
	private readonly object syncRoot;
	private readonly IPEndPoint endPoint;
	private readonly ISocketService host;
	private Socket socket;
	private bool disposed;

	// The second argument (a socket factory for proxied listening) is not used: sockets are plain.
	public Listener(IPEndPoint endPoint, object socketFactory, ISocketService host)
	{
		if (endPoint == null) throw new ArgumentNullException("endPoint");
		if (host == null) throw new ArgumentNullException("host");
		this.syncRoot = new object();
		this.endPoint = endPoint;
		this.host = host;
		this.ConcurrentChannels = 100;
	}

	public IPEndPoint EndPoint
	{
		get { return endPoint; }
	}

	public ISocketService Host
	{
		get { return host; }
	}

	// Length of the queue of connections not yet accepted.
	public int ConcurrentChannels { get; set; }

	// Receive and send buffer sizes of accepted sockets; null keeps the system default.
	public int? MaxPacketSize { get; set; }

	public int? MaxDataSize { get; set; }

	public bool IsListening
	{
		get
		{
			lock (syncRoot)
			{
				return socket != null;
			}
		}
	}

	public void StartListening()
	{
		lock (syncRoot)
		{
			if (disposed) throw new ObjectDisposedException("Listener");
			if (socket != null) throw new InvalidOperationException("Already listening.");
			Socket s = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			try
			{
				s.Bind(endPoint);
				s.Listen(ConcurrentChannels);
			}
			catch
			{
				s.Close();
				throw;
			}
			socket = s;
			Thread thread = new Thread(AcceptLoop);
			thread.IsBackground = true;
			thread.Name = "Listener " + endPoint;
			thread.Start(s);
		}
	}

	public void StopListening()
	{
		Socket s;
		lock (syncRoot)
		{
			s = socket;
			socket = null;
		}
		if (s != null) s.Close();
	}

	private void AcceptLoop(object state)
	{
		Socket listening = (Socket)state;
		while (true)
		{
			Socket client;
			try
			{
				client = listening.Accept();
			}
			catch (Exception ex)
			{
				// Closing the listening socket ends the loop.
				if (!(ex is ObjectDisposedException) && IsCurrent(listening))
					host.Log(LogLevel.Error, "Error while accepting connection.", ex);
				if (!IsCurrent(listening)) return;
				continue;
			}

			if (MaxPacketSize.HasValue) client.ReceiveBufferSize = MaxPacketSize.Value;
			if (MaxDataSize.HasValue) client.SendBufferSize = MaxDataSize.Value;
			client.NoDelay = true;

			Thread worker = new Thread(Serve);
			worker.IsBackground = true;
			worker.Start(client);
		}
	}

	private bool IsCurrent(Socket listening)
	{
		lock (syncRoot)
		{
			return socket == listening;
		}
	}

	private void Serve(object state)
	{
		Socket client = (Socket)state;
		try
		{
			host.Run(client);
		}
		catch (Exception ex)
		{
			host.Log(LogLevel.Error, "Error while serving connection.", ex);
			try { client.Close(); } catch { }
		}
	}

	public void Dispose()
	{
		lock (syncRoot)
		{
			disposed = true;
		}
		StopListening();
	}
}
