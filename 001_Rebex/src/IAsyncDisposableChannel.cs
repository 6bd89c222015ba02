using System;
using System.Threading.Tasks;

/// <summary>
/// The receiving side of a channel: ReadAsync fills the buffer with what arrives and gives the
/// count of bytes (0 once the peer has closed its side).
/// </summary>
internal interface IAsyncDisposableChannel : IDisposable, IAsyncDisposable
{
	Task<int> ReadAsync(ArraySegment<byte> buffer);
}
