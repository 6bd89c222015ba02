using System.Net;
using System.Net.Sockets;

/// <summary>
/// A connected stream socket as the TLS layer sees it: a plain socket, or a TlsSocket over one, or a
/// channel presented as a socket. Poll, Send, Receive and Shutdown have the meaning of
/// System.Net.Sockets.Socket's members of the same names.
/// </summary>
public interface Endpoint
{
	/// <summary>Send and receive timeout in milliseconds; -1 waits without end.</summary>
	int Timeout { get; set; }

	EndPoint LocalEndPoint { get; }

	EndPoint RemoteEndPoint { get; }

	bool Connected { get; }

	/// <summary>The wait is in microseconds, as in Socket.Poll.</summary>
	bool Poll(int microSeconds, PollMode mode);

	void Connect(EndPoint remoteEP);

	void Connect(string serverName, int serverPort);

	int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags);

	int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags);

	void Shutdown(SocketShutdown how);

	void Close();
}
