using System;
using System.Threading.Tasks;

/// <summary>
/// Bundles everything one secure channel needs; all members are set once in the constructor and
/// never reassigned.
/// </summary>
internal class PipelineChannel
{
	/// <summary>
    /// Initializes a new instance of the <see cref="PipelineChannel"/> class.
    /// </summary>
    /// <param name="capacity">The capacity.</param>
    /// <param name="receiveNode"></param>
    /// <param name="sendNode"></param>
    /// <param name="loggerNode"></param>
    /// <param name="getDataFlowCompletedTaskFunc"></param>
    /// <param name="networkContextFactory"></param>
    /// <param name="connectionTaskFunc"></param>
    /// <param name="channelSettings"></param>
    /// <param name="log"></param>
    /// <exception cref="ArgumentNullException">
    /// receiveNode is null.
    /// or
    /// sendNode is null.
    /// or
    /// loggerNode is null.
    /// or
    /// getDataFlowCompletedTaskFunc is null.
    /// or
    /// networkContextFactory is null.
    /// or
    /// channelSettings is null.
    /// or
    /// log is null.
    /// </exception>
    public PipelineChannel(
        int capacity,
        ChannelSource<TlsResult<PendingMessageBuffer>> receiveNode,
        ChannelSource<TlsResult<SendOperation>> sendNode,
        ChannelSource<object> loggerNode,
        Func<Task> getDataFlowCompletedTaskFunc,
        Func<AsyncState2, IFlowContext> networkContextFactory,
        Func<TlsAlert, IFlowContext, Task> connectionTaskFunc,
        ConnectionOptions channelSettings,
        ILogWriter2 log)
    {
        // Every dependency except connectionTaskFunc is required; a null one fails here rather
        // than later inside the pipeline.
        if (receiveNode == null)
            throw new ArgumentNullException("receiveNode");

        if (sendNode == null)
            throw new ArgumentNullException("sendNode");
		
        if (loggerNode == null)
			throw new ArgumentNullException("loggerNode");

		if (getDataFlowCompletedTaskFunc == null)
			throw new ArgumentNullException("getDataFlowCompletedTaskFunc");

		if (networkContextFactory == null)
			throw new ArgumentNullException("networkContextFactory");

		if (channelSettings == null)
            throw new ArgumentNullException("channelSettings");

        if (log == null)
            throw new ArgumentNullException("log");

		// Capacity is stored as given, with no range check, so zero or negative values pass
		// through.
		this.Capacity = capacity;
        this.ReceiveNode = receiveNode;
        this.SendNode = sendNode;
		this.LoggerNode = loggerNode;
		this.DataFlowCompletedTaskFunc = getDataFlowCompletedTaskFunc;
		this.NetworkContextFactory = networkContextFactory;
		// A null connectionTaskFunc is allowed and replaced by a no-op, so callers can always
		// invoke ConnectionTaskFunc without a null check.
		this.ConnectionTaskFunc = connectionTaskFunc ?? DefaultFunc;
		this.ChannelSettings = channelSettings;
        this.Log = log;
	}
	
	public int Capacity { get; private set; }
	public ChannelSource<TlsResult<PendingMessageBuffer>> ReceiveNode { get; private set; }
    public ChannelSource<TlsResult<SendOperation>> SendNode { get; private set; }
	public ChannelSource<object> LoggerNode { get; private set; }
	public Func<Task> DataFlowCompletedTaskFunc { get; private set; }
	public Func<AsyncState2, IFlowContext> NetworkContextFactory { get; private set; }
	public ConnectionOptions ChannelSettings { get; private set; }
	public ILogWriter2 Log { get; private set; }
	public Func<TlsAlert, IFlowContext, Task> ConnectionTaskFunc { get; private set; }
	
	/// <summary>
	/// Ignores both arguments and returns an already-completed task, so awaiting it never blocks.
	/// </summary>
	private static Task DefaultFunc(TlsAlert _, IFlowContext __)
	{
		return Task.CompletedTask;
	}
}
