/*
 * Builds the writer step of a data flow. CreateWriter binds a ChannelNode into a ChannelContext
 * and returns that context's Process as the writer function. SendChangeCipherSpec sends one
 * ChangeCipherSpec record through the channel when a ChannelState allows it, and ChannelState
 * tracks whether sending is enabled and already done.
 */
using System;
using System.Threading.Tasks;

internal static partial class DataFlowChannelHandler
{
    public static Func<StateTransition, ChannelState, OutputBatch<ChannelState, TlsResult<StateTransition>>> CreateWriter(
        ChannelNode dataFlowChannel)
    {
        var context = new ChannelContext { DataFlowChannel = dataFlowChannel };
        if (context.DataFlowChannel == null)
            throw new ArgumentNullException(nameof(dataFlowChannel));

        return context.Process;
    }

    private static void SendChangeCipherSpec(ChannelNode dataFlowChannel, ChannelState channelState)
    {
        if (!channelState.CanSend())
            return;

        TaskExtensions2.ThenRun(
            dataFlowChannel.SendRecord(
                new OutgoingRecord((ArraySegment<byte>)ByteHolder.Default.Buffer, RecordType2.ChangeCipherSpec),
                Optional<HandshakeStateBase>.None,
                Optional<HandshakeStateBase>.None),
            RethrowIfFaulted);

        // WasSent is set as soon as the send is started, not when it finishes. CanSend then turns
        // false, so a repeated call returns at the check above.
        channelState.WasSent = true;
    }

    private static bool HasStateChanged(Optional<HandshakeStateBase> currentState, Optional<HandshakeStateBase> previousState)
    {
        return !currentState.IsSameAs(previousState);
    }

    private static bool IsLastMessage(int messagesCount, int index)
    {
        // For example, with 3 messages only index 2 is the last. With 0 messages the target is -1,
        // so no valid index matches.
        return index == messagesCount - 1;
    }

    private static void RethrowIfFaulted(Task task)
    {
        if (task.IsFaulted)
            ExceptionHelper.Rethrow(task.Exception);
    }

    public class ChannelState
    {
        public ChannelState()
        {
            IsEnabled = false;
            PendingMessage = Optional<HandshakeStateBase>.None;
            WasSent = false;
        }

        public Optional<HandshakeStateBase> PendingMessage { get; set; }

        public bool IsEnabled { get; set; }

        public bool WasSent { get; set; }

        /// <summary>
        /// True only for an enabled state that has not sent yet. A new ChannelState starts
        /// disabled, so IsEnabled must be set before anything can be sent.
        /// </summary>
        public bool CanSend() => !WasSent && IsEnabled;
    }

    private sealed partial class ChannelContext
    {
        public ChannelNode DataFlowChannel;
    }
}
