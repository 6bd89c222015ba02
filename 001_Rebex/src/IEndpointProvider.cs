using System.Net.Sockets;

/// <summary>
/// A channel that can tell what it is carried over: the Endpoint it wraps or the plain Socket, or
/// neither.
/// </summary>
internal interface IEndpointProvider
{
	Optional<Endpoint> Endpoint { get; }

	Optional<Socket> Socket { get; }
}
