/*
 * Declares the channel contract for handshake traffic. ChannelNode combines reading, writing,
 * timed reads and async disposal with sending handshake states, steps and processors, transferring
 * outgoing records under optional read and write states, and flushing. EntryNodeFactory turns a
 * channel, a buffer size, a log and options into a ConnectionSession.
 */
using System;
using System.Threading.Tasks;

internal interface ChannelNode : IChannel, IAsyncReaderWriter, IAsyncReader, IDisposable, IAsyncDisposable, IAsyncWriter, ITimedReader
{
	Task SendAsync(IHandshakeState state);

	Task SendAsync(IHandshakeStep step);

	Task SendAsync(IHandshakeProcessor processor);

	Task<int> TransferAsync(OutgoingRecord record, Optional<HandshakeStateBase> readState, Optional<HandshakeStateBase> writeState);

	/// <summary>
	/// This overload adds a flush flag; the other TransferAsync takes the same record and states
	/// without it.
	/// </summary>
	Task<int> TransferAsync(OutgoingRecord record, Optional<HandshakeStateBase> readState, Optional<HandshakeStateBase> writeState, bool flush);

	Task<IFlowContext> GetStatusAsync();

	ChannelSource<TlsResult<IHandshakeHandler>> Responses { get; }

	Task FlushAsync(Optional<HandshakeStateBase> state);
}

internal interface EntryNodeFactory : IAsyncDisposable
{
	ConnectionSession ReadRecord(IChannel channel, int bufferSize, ILogWriter2 log, ConnectionOptions options);
}

internal enum RequestKind : int
{
	Normal = 0,
	Secure = 1,
	Compressed = 2,
}

internal enum SendOptions : int
{
	Data = 0,
	Control = 1,
	Heartbeat = 2,
}
