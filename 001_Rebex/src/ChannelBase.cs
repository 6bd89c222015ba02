using System;
using System.Threading.Tasks;

/// <summary>
/// A two-way byte channel (a socket, or a layer such as TLS over one): it reads, writes, shuts
/// down its sending side and is disposed synchronously or asynchronously.
/// </summary>
internal interface ChannelBase : IChannelReader, IChannelLifetime, IDisposable, IAsyncDisposable, IAsyncDisposableChannel
{
}
