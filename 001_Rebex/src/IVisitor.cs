using System.Threading.Tasks;

/// <summary>
/// The TLS data flow channel: a channel whose actor takes the visitable items (received flights,
/// send requests, steps) through AcceptVisitor, sends records under the current or a given key
/// schedule, and passes its output items to Outputs.
/// </summary>
internal interface IVisitor : ChannelBase
{
	Task AcceptVisitor(IFlight flight);

	Task AcceptVisitor(IProtocolPeer peer);

	Task AcceptVisitor(IAsyncStep step);

	Task<int> SendAsync(RecordPayload payload, Optional<ChannelStateBase> currentState, Optional<ChannelStateBase> nextState);

	Task<int> SendAsync(RecordPayload payload, Optional<ChannelStateBase> currentState, Optional<ChannelStateBase> nextState, bool flush);

	Task<CallOptions> GetResultAsync();

	Task<CallOptions> CreateCallOptionsAsync() => GetResultAsync();

	Hook<AsyncResult<IVisitable>> Outputs { get; }

	Task ProcessAsync(Optional<ChannelStateBase> state);

	Task Visit(IProtocolPeer peer) => AcceptVisitor(peer);
}
