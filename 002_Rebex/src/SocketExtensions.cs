/*
 * Extracts the underlying socket from an endpoint that implements IEndpointProvider and returns it
 * in a small result struct with a success flag.
 */
using System;

/// <summary>
/// Socket extensions.
/// </summary>
internal static class SocketExtensions
{
	public static SocketResult TryGetSocket(this Endpoint socket)
	{
		if (socket == null)
			throw new ArgumentNullException(nameof(socket));

		if (socket is IEndpointProvider provider)
		{
			return new SocketResult(true, provider.Socket);
		}
		else
		{
			// Other endpoint types yield Success false with an empty Optional, so callers check
			// Success before using Socket.
			return new SocketResult(false, Optional<System.Net.Sockets.Socket>.None);
		}
	}

	internal struct SocketResult
	{
		public SocketResult(bool success, Optional<System.Net.Sockets.Socket> socket)
		{
			this.success = success;
			this.socket = socket;
		}

		[Persisted]
		private bool success;
		[Persisted]
		private readonly Optional<System.Net.Sockets.Socket> socket;

		public bool Success => success;

		public Optional<System.Net.Sockets.Socket> Socket => socket;
	}
}
