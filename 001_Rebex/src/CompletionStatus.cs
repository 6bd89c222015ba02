/*
 * Provides three shared call-option objects that stand for a status rather than a real connection.
 * Because the constructors are private, only the Pending, Succeeded and Cancelled instances exist.
 * All three report connection -1, protocol "none", a null log sink and no history, and they differ
 * only in the kind of their placeholder request. Their accept, clear and configure methods do
 * nothing, Items is always empty, rank and depth are zero and IsReady is true. Reading Properties
 * throws InvalidOperationException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

internal class CompletionStatus : CallOptions
{
    private const string NoneLabel = "none";

    private static readonly CompletionStatus pending = new CompletionStatus();

    /// <summary>
    /// Succeeded carries the Timeout request kind and Cancelled the TransportException kind, while
    /// Pending gets Unknown through the parameterless constructor.
    /// </summary>
    private static readonly CompletionStatus succeeded = new CompletionStatus(DataRequestKind.Timeout);

    private static readonly CompletionStatus cancelled = new CompletionStatus(DataRequestKind.TransportException);

    private CompletionStatus()
        : this(DataRequestKind.Unknown)
    {
    }

    private CompletionStatus(DataRequestKind requestType)
    {
        ConnectionId = -1;
        NetworkProtocol = NoneLabel;
        Log = LogDefaults.Null;
        ResultSource<int> resultSource = new ResultSource<int>();
        // Each status gets its own cancellation source and a timeout of -1, the lowest value
        // DataRequest.Initialize accepts without throwing.
        Request = new DataRequest(requestType, Segment<byte>.Empty, resultSource, -1, -1L, CancellationToken.None, new CancellationTokenSource(), -1);
        DataFlowHistoryEnabled = false;
    }

    /// <summary>
    /// Gets the pending status.
    /// </summary>
    public static CompletionStatus Pending => pending;

    /// <summary>
    /// Gets the succeeded status.
    /// </summary>
    public static CompletionStatus Succeeded => succeeded;

    /// <summary>
    /// Gets the cancelled status.
    /// </summary>
    public static CompletionStatus Cancelled => cancelled;

    public void Accept(NodeValue value)
    {
    }

    public void AcceptWith(IDataFlowNode node, object value)
    {
    }

    public string FormatHistory() => NoneLabel;

    public int ConnectionId { get; private set; }

    public string NetworkProtocol { get; private set; }

    public ILogSink Log { get; private set; }

    public DataRequestBase Request { get; private set; }

    public bool DataFlowHistoryEnabled { get; private set; }

    public ConcurrentDictionary<object, object> Properties => throw new InvalidOperationException();

    public IEnumerable<NodeValue> Items => Enumerable.Empty<NodeValue>();

    public bool IsEmpty => false;

    public void Clear()
    {
    }

    public void Configure(int priority, string label, DataRequestBase node, bool isRunning, ILogSink options, int rank, ExecutionOptions<DataFlowConnection> executionOptions)
    {
    }

    public int GetRank() => 0;

    public int GetDepth() => 0;

    public bool IsReady => true;
}
