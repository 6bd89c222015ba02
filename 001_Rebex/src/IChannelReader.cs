using System;
using System.Threading.Tasks;

/// <summary>
/// The sending side of a channel: WriteAsync sends from the buffer and gives the count of bytes
/// it took (possibly fewer than given); ShutdownAsync ends it.
/// </summary>
internal interface IChannelReader : IChannelLifetime, IDisposable, IAsyncDisposable
{
	Task<int> WriteAsync(ArraySegment<byte> buffer);
}
