using System;
using System.Threading.Tasks;

/// <summary>
/// The receiving side of a TLS channel: it reads the received data, and ReceiveAsync asks it to
/// receive (or, in KeyUpdate mode, to update its keys), within the connect timeout or the given one.
/// </summary>
internal interface IMessageReceiver : IAsyncDisposableChannel
{
	Task<int> ReceiveAsync(HandshakeMode mode);

	Task<int> ReceiveAsync(HandshakeMode mode, TimeSpan timeout);

	Task<int> RequestAsync(HandshakeMode mode) => ReceiveAsync(mode);
}
