/*
 * Holds the error texts for sockets and proxies, exposes a wrapped socket's endpoints, and runs
 * receives through one reusable SocketAsyncEventArgs. AsyncSocketReceiver allows one receive at a
 * time. ReceiveAsync marks the receiver busy and stores the callback. The receive then completes
 * either synchronously or through ReceiveCompletion, and OperationFinished clears the state and
 * hands the error and byte count to the callback. Sends and shutdown go straight to the socket.
 */
using System;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// Message texts for socket, SOCKS and HTTP proxy errors; the two with {0} or {1} placeholders are
/// format strings that need arguments.
/// </summary>
internal class SocketErrorMessages
{
	public const string ControlSocketNotConnected = "Control socket is not connected.";
	public const string SocketNotConnected = "Socket is not connected.";
	public const string SocketAlreadyConnectedOrListening = "The socket is already connected or listening.";
	public const string SocketNotListening = "The socket is not listening.";
	public const string SocketNoLongerAccepting = "The socket is no longer accepting connections.";
	public const string UnsupportedProtocol = "Unsupported protocol.";
	public const string UnsupportedEndpoint = "Unsupported endpoint.";
	public const string InvalidStateOperation = "Operation is not allowed in the current state.";
	public const string HostResolutionFailed = "Unable to resolve hostname.";
	public const string ControlSocketTypeMismatch = "A socket of a same socket type and settings must be used as a control socket.";
	public const string StreamSocketsOnly = "Only stream sockets are supported.";
	public const string NonBlockingNotSupported = "Non-blocking sockets are not supported.";
	public const string TcpSocketsOnly = "Only TCP sockets are supported.";
	public const string SocketClosed = "Socket has been closed.";
	public const string SocketAlreadyClosed = "The socket has been already closed.";
	public const string SocksIPv6NotSupported = "Socks4/Socks5 does not support IPv6 protocol.";
	public const string Socks4RequestFailed = "Socks4 request failed with code {0}.";
	public const string Socks5GeneralFailure = "General server failure.";
	public const string Socks5ConnectionNotAllowed = "Connection not allowed by ruleset.";
	public const string Socks5NetworkUnreachable = "Network unreachable.";
	public const string Socks5HostUnreachable = "Host unreachable.";
	public const string Socks5ConnectionRefused = "Connection refused.";
	public const string Socks5TtlExpired = "TTL expired.";
	public const string Socks5CommandNotSupported = "Command not supported.";
	public const string Socks5AddressTypeNotSupported = "Address type not supported.";
	public const string Socks5UnknownError = "Unknown error.";
	public const string Socks5DomainNameReturned = "Server returned domain name, but IPv4 address was expected.";
	public const string Socks5Ipv6NotSupported = "Server returned IPv6 address, which is not supported yet.";
	public const string Socks5UnknownAddressType = "Unknown address type.";
	public const string Socks5InvalidResponse = "Invalid Socks5 response.";
	public const string Socks5AuthenticationFailed = "Authentication failed.";
	public const string Socks5NoAcceptableAuthentication = "No acceptable authentication method found.";
	public const string Socks5NotSupportedByServer = "Socks5 not supported by the Socks server.";
	public const string HttpProxyMethodNotSupported = "This method is not supported by a HTTP proxy.";
	public const string HttpProxyInvalidResponse = "Invalid HTTP response.";
	public const string HttpProxyErrorResponse = "Error {1} returned by a HTTP proxy ({0}).";
	public const string IncompleteDataBlockSent = "An incomplete block of data was sent.";
	public const string ConnectionAttemptTimedOut = "Connection attempt timed out.";
	public const string OperationTimedOut = "An operation timed out.";
}

/// <summary>
/// Read-only view of the local and remote endpoints, fetched from the wrapped socket on each
/// access.
/// </summary>
public class EndPointInfo
{
	#region Public

	private readonly ISocketWrapper socketImpl;

	public EndPoint LocalEndPoint => socketImpl.LocalEndPoint;
	public EndPoint RemoteEndPoint => socketImpl.RemoteEndPoint;

	#endregion

	public EndPointInfo(ISocketWrapper socket) => this.socketImpl = socket;
}

internal class AsyncSocketReceiver
{
	private readonly System.Net.Sockets.Socket socket;
	private readonly SocketAsyncEventArgs asyncOperation;

	/// <summary>
	/// busy stays true from the start of a receive until OperationFinished runs; callback holds the
	/// caller's delegate for that receive.
	/// </summary>
	private bool busy = false;
	private Action<SocketException, int> callback;


	public EndPoint LocalEndPoint => socket.LocalEndPoint;
	public EndPoint RemoteEndPoint => socket.RemoteEndPoint;

	/// <summary>
	/// Blocking send made directly on the socket, bypassing the busy flag and the shared event
	/// args.
	/// </summary>
	public void Send(byte[] buffer, int offset, int size)
		=> socket.Send(buffer, offset, size, SocketFlags.None);


	/// <summary>
	/// Clears callback and busy before invoking the callback, so the callback can start the next
	/// ReceiveAsync; in the reverse order that call would throw as still pending.
	/// </summary>
	void OperationFinished(SocketException e, int bytesTransferred)
	{
		var c = callback;
		callback = null;
		busy = false;

		c(e, bytesTransferred);
	}

	void ReceiveCompletion(object sender, SocketAsyncEventArgs e)
	{
		// A SocketError other than Success becomes a SocketException carrying that code; on
		// Success the error is null and the byte count is passed on.
		var bytesTransferred = asyncOperation.BytesTransferred;
		var rc = e.SocketError != System.Net.Sockets.SocketError.Success
			? new SocketException((int)e.SocketError)
			: null;

		OperationFinished(rc, bytesTransferred);
	}

	public void ReceiveAsync(byte[] buffer, int offset, int count, Action<SocketException, int> callback)
	{
		SocketException error;
		bool completedSynchronously = false;
		// Locking the socket makes the busy check and set atomic across threads; Monitor is
		// reentrant, so a callback run synchronously below can call ReceiveAsync again on the same
		// thread.
		lock (socket)
		{
			if (busy)
				throw new InvalidOperationException("Receive operation is already pending.");

			busy = true;
			this.callback = callback;

			asyncOperation.SetBuffer(buffer, offset, count);

			try
			{
				// A false result means the receive finished synchronously, so completion runs
				// below, while the lock is still held.
				completedSynchronously = !socket.ReceiveAsync(asyncOperation);

				error = null;
			}
			catch (ObjectDisposedException)
			{
				// A disposed socket is reported as a Shutdown error, and any exception other than
				// SocketException becomes code -1.
				error = new SocketException((int)System.Net.Sockets.SocketError.Shutdown);
			}
			catch (SocketException ex)
			{
				error = ex;
			}
			catch (Exception)
			{
				error = new SocketException(-1);
			}

			if (completedSynchronously)
				ReceiveCompletion(socket, asyncOperation);
		}

		// Failures to start the receive are delivered after the lock is released, through
		// OperationFinished with 0 bytes, which also resets the busy flag set above.
		if (error != null)
			OperationFinished(error, 0);
	}

	public void Shutdown(SocketShutdown how) => socket.Shutdown(how);

	/// <summary>
	/// Disposes the socket first, then the event args shared by receives.
	/// </summary>
	public void Close()
	{
		socket.Dispose();
		asyncOperation.Dispose();
	}
}
