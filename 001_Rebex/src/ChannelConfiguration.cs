/*
 * Gathers everything a channel needs (a buffer size, the receive, send and logger hooks, a
 * network-context factory, two data-flow completion callbacks, channel settings and a log sink)
 * into one object that is checked once when built. All members are get-only, so the values stay
 * fixed for the object's lifetime. The constructor throws before anything is stored if a required
 * dependency is missing.
 */
using System;
using System.Threading.Tasks;


internal class ChannelConfiguration
{
    public ChannelConfiguration(
        int                                   bufferSize,
        Hook<AsyncResult<BufferedFlight>>     receiveNode,
        Hook<AsyncResult<SendRequest>>        sendNode,
        Hook<object>                          loggerNode,
        Func<Task>                            getDataFlowCompletedTaskFunc,
        Func<DataRequestBase, CallOptions>    networkContextFactory,
        Func<ErrorFactory, CallOptions, Task>? dataFlowCompletedTaskFunc,
        ChannelSettings                       channelSettings,
        ILogSink                              log)
    {
        // Every reference parameter except dataFlowCompletedTaskFunc is required; the first null
        // found throws ArgumentNullException naming that parameter.
        if (receiveNode is null)
            throw new ArgumentNullException(nameof(receiveNode));

        if (sendNode is null)
            throw new ArgumentNullException(nameof(sendNode));

        if (loggerNode is null)
            throw new ArgumentNullException(nameof(loggerNode));

        if (getDataFlowCompletedTaskFunc is null)
            throw new ArgumentNullException(nameof(getDataFlowCompletedTaskFunc));

        if (networkContextFactory is null)
            throw new ArgumentNullException(nameof(networkContextFactory));

        if (channelSettings is null)
            throw new ArgumentNullException(nameof(channelSettings));

        if (log is null)
            throw new ArgumentNullException(nameof(log));

        // bufferSize is stored exactly as passed, with no range applied here.
        BufferSize   = bufferSize;
        ReceiveNode = receiveNode;
        SendNode = sendNode;
        LoggerNode  = loggerNode;
        GetDataFlowCompletedTaskFunc     = getDataFlowCompletedTaskFunc;
        NetworkContextFactory = networkContextFactory;
        ChannelSettings   = channelSettings;
        // A missing completion callback becomes a no-op returning CompletedTasks.CompletedTask, so callers
        // can always invoke DataFlowCompletedTaskFunc without a null check.
        DataFlowCompletedTaskFunc          = dataFlowCompletedTaskFunc ?? ((error, options) => CompletedTasks.CompletedTask);
        Log          = log;
    }


    public int BufferSize { get; }
    public Hook<AsyncResult<BufferedFlight>> ReceiveNode { get; }
    public Hook<AsyncResult<SendRequest>> SendNode { get; }
    public Hook<object>    LoggerNode { get; }
    /// <summary>
    /// Takes no arguments and yields a Task, unlike DataFlowCompletedTaskFunc, which is given an
    /// ErrorFactory and CallOptions.
    /// </summary>
    public Func<Task>     GetDataFlowCompletedTaskFunc { get; }
    public Func<DataRequestBase, CallOptions> NetworkContextFactory { get; }
    public ChannelSettings            ChannelSettings { get; }
    /// <summary>
    /// Never null after construction, because of the fallback assigned in the constructor.
    /// </summary>
    public Func<ErrorFactory, CallOptions, Task> DataFlowCompletedTaskFunc { get; }
    public ILogSink Log { get; }
}
