using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

/// <summary>
/// Per-connection dataflow context.
/// </summary>
internal class DataflowNode : wha<DataflowNode>, IFlowContext
{
	private ItemList<DataflowNode> pool;
	private ConcurrentQueue<ValueDescriptor> history;
	private ConcurrentDictionary<object, object> metadata;

	/// <summary>
	/// The pooled constructor passes no pool and no initial count, so these instances are never
	/// returned to a pool.
	/// </summary>
	private DataflowNode(int connectionId, string networkProtocol, AsyncState2 request, bool enableDataFlowHistory, ILogWriter2 log)
		: base(0, (Action<DataflowNode>)null)
	{
		Initialize(connectionId, networkProtocol, request, enableDataFlowHistory, log, 0, null);
	}

	public DataflowNode(int connectionId, string networkProtocol, AsyncState2 request, bool enableDataFlowHistory)
		: this(connectionId, networkProtocol, request, enableDataFlowHistory, (ILogWriter2)FlowModeValues.qfw) { }

	/// <summary>
	/// Creates a blank instance with no request or log; Initialize must run before it is used.
	/// </summary>
	private DataflowNode()
		: base(0, (Action<DataflowNode>)null)
	{
		Reset();
	}

	/// <summary>
	/// Adds item to history.
	/// </summary>
	public virtual void Enqueue(ValueDescriptor pair)
	{
		if (pair == null)
			throw new ArgumentNullException(nameof(pair));
		// With history disabled the queue is null, so items are dropped without error.
		if (DataFlowHistoryEnabled)
		{
			history.Enqueue(pair);
		}
	}

	/// <summary>
	/// Adds item to history.
	/// </summary>
	public virtual void EnqueuePair(ChannelCloser node, object result)
	{
		if (node == null)
			throw new ArgumentNullException(nameof(node));
		Enqueue(new ValueDescriptor(node, result));
	}

	/// <summary>
	/// Gets the dataflow history.
	/// </summary>
	public virtual string DescribeHistory()
	{
		if (!DataFlowHistoryEnabled)
			return string.Empty;
		// The captured counter numbers entries from zero and puts a newline before every entry
		// except the first.
		int count = 0;
		return Pairs.Aggregate(new StringBuilder(), (x, y) => x.AppendFormat(CultureInfo.InvariantCulture, "{0}  SequenceId: {1}, NodeId: {2}, Result: {3}.", count > 0 ? "\n" : "", count++, y.Node, y.Description), x => x.ToString());
	}

	/// <summary>
	/// Gets the connection id.
	/// </summary>
	public int ConnectionId { get; private set; }

	/// <summary>
	/// Gets the network protocol.
	/// </summary>
	public string NetworkProtocol { get; private set; }

	/// <summary>
	/// Gets the log.
	/// </summary>
	public ILogWriter2 Log { get; private set; }

	/// <summary>
	/// Gets the request.
	/// </summary>
	public AsyncState2 Request { get; private set; }

	/// <summary>
	/// Gets the flag indicating whether history items are saved.
	/// </summary>
	public bool DataFlowHistoryEnabled { get; private set; }

	/// <summary>
	/// Gets the shared metadata.
	/// </summary>
	public ConcurrentDictionary<object, object> Metadata
	{
		get
		{
			// Concurrent first reads may each build a dictionary, but only one is published and
			// all callers return that one.
			if (metadata == null)
				Interlocked.CompareExchange(ref metadata, new ConcurrentDictionary<object, object>(), null);
			return metadata;
		}
	}

	/// <summary>
	/// Gets a dataflow history items.
	/// </summary>
	public IEnumerable<ValueDescriptor> Pairs
	{
		get
		{
			if (!DataFlowHistoryEnabled)
				return Enumerable.Empty<ValueDescriptor>();
			// Returns a snapshot copy, so later enqueues do not change an enumeration in progress.
			return history.ToArray();
		}
	}

	/// <summary>
	/// Gets the flag indicating whether history holds any item.
	/// </summary>
	public bool HasPendingItems
	{
		get
		{
			if (!DataFlowHistoryEnabled)
				return false;
			return history.Count != 0;
		}
	}

	/// <summary>
	/// Clears the object state.
	/// </summary>
	public void Reset()
	{
		// Reset leaves the identifiers at the defaults and clears all references so a pooled
		// instance keeps nothing from its last use.
		FlowNode defaults = FlowNode.Default;
		ConnectionId = defaults.Priority;
		NetworkProtocol = defaults.Label;
		Log = null;
		Request = null;
		DataFlowHistoryEnabled = false;
		history = null;
		metadata = null;
		pool = null;
	}

	/// <summary>
	/// Initializes the object with specified arguments.
	/// </summary>
	public void Initialize(int connectionId, string networkProtocol, AsyncState2 request, bool enableDataFlowHistory, ILogWriter2 log, int initialCount, ItemList<DataflowNode> pool)
	{
		if (request == null)
			throw new ArgumentNullException(nameof(request));
		// An empty protocol is rejected as well as null.
		if (string.IsNullOrEmpty(networkProtocol))
			throw new ArgumentException(nameof(networkProtocol));
		if (log == null)
			throw new ArgumentNullException(nameof(log));
		ConnectionId = connectionId;
		NetworkProtocol = networkProtocol;
		Log = log;
		Request = request;
		DataFlowHistoryEnabled = enableDataFlowHistory;
		// The history queue exists only when history is enabled; every reader checks the flag
		// before touching it.
		if (DataFlowHistoryEnabled)
			history = new ConcurrentQueue<ValueDescriptor>();
		this.pool = pool;
		metadata = null;
		// An initial count of zero leaves the base count untouched.
		if (initialCount != 0)
			cda(initialCount);
	}

	/// <summary>
	/// Gets the flag indicating whether cancellation was requested.
	/// </summary>
	public bool IsCancelRequested => false;

	/// <inheritdoc />
	public override string ToString()
	{
		return StringFormatter.Format("ConnectionId: {0}, NetworkProtocol: {1}, Request: {2}, DataFlowHistory: {3}", new object[] { ConnectionId, NetworkProtocol, Request, DataFlowHistoryEnabled });
	}

	/// <summary>
	/// Creates a new context without dataflow history.
	/// </summary>
	public static IFlowContext Create(int connectionId, string networkProtocol, ILogWriter2 log, AsyncState2 request)
	{
		return Create(connectionId, networkProtocol, log, false, request);
	}

	/// <summary>
	/// Creates a new context.
	/// </summary>
	public static IFlowContext Create(int connectionId, string networkProtocol, ILogWriter2 log, bool enableDataFlowHistory, AsyncState2 request)
	{
		return new DataflowNode(connectionId, networkProtocol, request, enableDataFlowHistory, log);
	}

	/// <summary>
	/// Releases the request and returns the object to its pool.
	/// </summary>
	protected override void Release()
	{
		// The request is released first, even when the instance is not returned to a pool.
		Request.uhz();
		// The pool is read before Reset clears the field.
		ItemList<DataflowNode> ownerPool = pool;
		// Without this feature flag the instance is never pooled, even if it has a pool.
		if (!FeatureFlags3.AllowEarlyData)
			return;
		if (ownerPool == null)
			return;
		Reset();
		ownerPool.afw(this);
	}

	/// <summary>
	/// Creates an empty context.
	/// </summary>
	public static DataflowNode CreateEmpty()
	{
		return new DataflowNode();
	}

	int IFlowContext.GetPendingCount()
	{
		return ccy();
	}

	int IFlowContext.GetCapacity()
	{
		return ccz();
	}
}
