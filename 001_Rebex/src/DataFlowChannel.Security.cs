using System;
using System.Threading.Tasks;

/// <summary>
/// Contains auxiliary methods that handle objects passing through the data flow channel.
/// </summary>
internal static partial class DataFlowPump
{
	/// <summary>
	/// Returns the action that is executed when an object is received from a remote peer.
	/// </summary>
	/// <param name="dataFlowChannel">Data flow channel.</param>
	/// <returns>Returns the action executed when an object is received from a remote peer.</returns>
	/// <exception cref="T:System.ArgumentNullException">Thrown when <paramref name="dataFlowChannel" /> is null.</exception>
	public static Func<StateTransition, DataFlowState, OutputMessage<DataFlowState, AsyncResult<StateTransition>>> CreateDataFlowHandler(IVisitor dataFlowChannel)
	{
		// The channel is stored before the null check, but the context is discarded when the check
		// throws.
		DataFlowContext context = new DataFlowContext { Channel = dataFlowChannel };
		if (context.Channel == null)
		{
			throw new ArgumentNullException("dataFlowChannel");
		}
		return context.HandleReceivedObject;
	}

	/// <summary>
	/// Sends the change cipher spec record when the data flow is ready and marks the data flow as closed.
	/// </summary>
	/// <param name="dataFlowChannel">Data flow channel object.</param>
	/// <param name="dataFlowChannelState">Data flow channel state.</param>
	private static void SecurityLogString(IVisitor dataFlowChannel, DataFlowState dataFlowChannelState)
	{
		// The change cipher spec record is sent only once: the state is marked closed right after,
		// so IsReady is false on later calls.
		if (dataFlowChannelState.IsReady())
		{
			TaskExtensions2.ContinueWithNoAttach(dataFlowChannel.SendAsync(new RecordPayload(ChangeCipherSpecMessage.Default.Bytes, ContentType.ChangeCipherSpec), Optional<ChannelStateBase>.None, Optional<ChannelStateBase>.None), delegate(Task innerTask)
			{
				// Sending is not awaited; a fault in the send task is rethrown from the
				// continuation instead of being lost.
				if (innerTask.IsFaulted)
				{
					ThrowHelper.RethrowIfCritical(innerTask.Exception);
				}
			});
			dataFlowChannelState.IsClosed = true;
		}
	}

	private static bool MetadataIsChanging(Optional<ChannelStateBase> o1, Optional<ChannelStateBase> o2)
	{
		return !o1.Equals(o2);
	}

	private static bool SameDirection(int expectedDirection, int currentDirection)
	{
		// The current direction matches when it is exactly one less than the expected value, e.g.
		// expected 2 and current 1.
		return currentDirection == expectedDirection - 1;
	}

	/// <summary>
	/// State of the data flow channel.
	/// </summary>
	public class DataFlowState
	{
		public DataFlowState()
		{
			IsInitialized = false;
			PendingRecord = Optional<ChannelStateBase>.None;
			IsClosed = false;
		}

		public Optional<ChannelStateBase> PendingRecord { get; set; }

		public bool IsInitialized { get; set; }

		public bool IsClosed { get; set; }

		/// <summary>
		/// Ready means initialized and not yet closed.
		/// </summary>
		public bool IsReady()
		{
			if (!IsClosed)
			{
				return IsInitialized;
			}
			return false;
		}
	}

	private sealed partial class DataFlowContext
	{
		public IVisitor Channel;
	}
}
