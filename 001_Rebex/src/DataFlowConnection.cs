/*
 * Carries per-connection call state through the pipeline as its CallOptions. It holds the
 * connection id, protocol, request, log, an optional history queue and a lazily built property
 * bag. Initialize fills the state and checks its input, Reset empties it, and the private
 * constructors call one or the other. On Release the request is told it is complete. If pooling is
 * enabled and a pool was given, the instance is then reset and returned to that pool.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

internal class DataFlowConnection
	: PooledObject<DataFlowConnection>
	, CallOptions
{
	/// <summary>
	/// Set only by Initialize. It is null for instances built through the public constructors, so
	/// Release never recycles those.
	/// </summary>
	private ExecutionOptions<DataFlowConnection> _pool;

	/// <summary>
	/// Created only when history is enabled; otherwise it stays null, so each reader checks
	/// DataFlowHistoryEnabled first.
	/// </summary>
	private ConcurrentQueue<NodeValue> _dataFlowHistoryQueue;
	private ConcurrentDictionary<object, object> _userDataDictionary;
	private int _connectionId;
	private string _networkProtocol;
	private ILogSink _log;
	private DataRequestBase _request;
	private bool _dataFlowHistoryEnabled;

	/// <summary>
	/// Passes 0 and null, so no extra id is added and no pool is attached.
	/// </summary>
	private DataFlowConnection(
		int connectionId,
		string networkProtocol,
		DataRequestBase request,
		bool enableDataFlowHistory,
		ILogSink log)
		: base(0, null)
		=> Initialize(connectionId, networkProtocol, request, enableDataFlowHistory, log, 0, null);

	public DataFlowConnection(
		int connectionId,
		string networkProtocol,
		DataRequestBase request,
		bool enableDataFlowHistory)
		: this(connectionId, networkProtocol, request, enableDataFlowHistory, LogDefaults.Default)
	{
	}

	/// <summary>
	/// Used by CreateForPool; the fields stay empty until Initialize is called.
	/// </summary>
	private DataFlowConnection()
		: base(0, null)
		=> Reset();

	public virtual void RecordPair(NodeValue pair)
	{
		if (pair == null) throw new ArgumentNullException(nameof(pair));

		// When history is disabled the pair is dropped silently, but a null pair still throws.
		if (DataFlowHistoryEnabled == false) return;

		_dataFlowHistoryQueue.Enqueue(pair);
	}

	public virtual void RecordPair(IDataFlowNode node, object result)
	{
		if (node == null) throw new ArgumentNullException(nameof(node));

		RecordPair(new NodeValue(node, result));
	}

	public virtual string FormatHistory()
	{
		if (DataFlowHistoryEnabled == false) return string.Empty;

		// The lambda captures i and increments it for each pair, giving sequence numbers 0, 1, 2
		// and a newline before every entry after the first. For example, two pairs give "
		// SequenceId: 0, …" followed by "\n  SequenceId: 1, …".
		var i = 0;
		return DataFlowHistory.Aggregate(
				new StringBuilder(),
				(sb, pair) => sb.AppendFormat(CultureInfo.InvariantCulture,
					"{0}  SequenceId: {1}, NodeId: {2}, Result: {3}.",
					i > 0 ? "\n" : string.Empty,
					i++,
					pair.Node,
					pair.Description))
			.ToString();
	}

	public int ConnectionId
	{
		get => _connectionId;
		private set => _connectionId = value;
	}

	public string NetworkProtocol
	{
		get => _networkProtocol;
		private set => _networkProtocol = value;
	}

	public ILogSink Log
	{
		get => _log;
		private set => _log = value;
	}

	public DataRequestBase Request
	{
		get => _request;
		private set => _request = value;
	}

	public bool DataFlowHistoryEnabled
	{
		get => _dataFlowHistoryEnabled;
		private set => _dataFlowHistoryEnabled = value;
	}

	public ConcurrentDictionary<object, object> Properties
	{
		get
		{
			// Threads racing here may each build a dictionary, but CompareExchange installs only
			// the first. Every caller then returns that installed instance.
			ConcurrentDictionary<object, object> n = null;
			if (_userDataDictionary == null)
			{
				n = new ConcurrentDictionary<object, object>();
				Interlocked.CompareExchange(ref _userDataDictionary, n, null);
			}

			return _userDataDictionary;
		}
	}

	public IEnumerable<NodeValue> DataFlowHistory
	{
		get
		{
			if (DataFlowHistoryEnabled == false)
				return Enumerable.Empty<NodeValue>();

			// ToArray takes a snapshot, so callers can enumerate it while other threads keep
			// enqueuing.
			return _dataFlowHistoryQueue.ToArray();
		}
	}

	public bool HasHistory
	{
		get
		{
			if (DataFlowHistoryEnabled)
				return _dataFlowHistoryQueue.Count > 0;

			return false;
		}
	}

	public void Reset()
	{
		// The id and protocol are reset to the values held by CompletionStatus.Pending.
		var empty = CompletionStatus.Pending;
		DataFlowHistoryEnabled = false;
		ConnectionId = empty.ConnectionId;
		_dataFlowHistoryQueue = null;
		NetworkProtocol = empty.NetworkProtocol;
		Request = null;
		Log = null;
		_userDataDictionary = null;
		_pool = null;
	}

	public void Initialize(
		int connectionId,
		string networkProtocol,
		DataRequestBase request,
		bool enableDataFlowHistory,
		ILogSink log,
		int betterUniqueId,
		ExecutionOptions<DataFlowConnection> pool)
	{
		// All checks run before any field changes, so a failing call leaves the object as it was.
		if (request == null) throw new ArgumentNullException(nameof(request));
		if (string.IsNullOrEmpty(networkProtocol)) throw new ArgumentException("networkProtocol");
		if (log == null) throw new ArgumentNullException(nameof(log));

		ConnectionId = connectionId;
		NetworkProtocol = networkProtocol;
		Request = request;
		DataFlowHistoryEnabled = enableDataFlowHistory;
		Log = log;

		if (DataFlowHistoryEnabled)
			_dataFlowHistoryQueue = new ConcurrentQueue<NodeValue>();

		_pool = pool;

		// Clears properties left over from an earlier use of a pooled instance.
		_userDataDictionary = null;

		// A zero id is skipped; any other value is passed to the base Add.
		if (betterUniqueId != 0)
			Add(betterUniqueId);
	}

	public bool IsFaulted => false;

	public override string ToString() => StringFormatter.Format("ConnectionId: {0}, NetworkProtocol: {1}, Request: {2}, DataFlowHistory: {3}", new object[] { ConnectionId, NetworkProtocol, Request, DataFlowHistoryEnabled });

	public static CallOptions Create(int connectionId, string networkProtocol, ILogSink log, DataRequestBase request)
		=> Create(connectionId, networkProtocol, log, false, request);

	public static CallOptions Create(int connectionId, string networkProtocol, ILogSink log, bool enableDataFlowHistory, DataRequestBase request)
		=> new DataFlowConnection(connectionId, networkProtocol, request, enableDataFlowHistory, log);

	protected override void Release()
	{
		var r = Request;
		// The request is notified on every release, whether or not the instance goes back to a
		// pool.
		r.OnComplete();

		var pool = _pool;
		if (!ExtensionFlags2.PoolingEnabled || pool == null)
			return;

		// Reset runs before Return, so no request, log or history carries over into the next use.
		Reset();
		pool.Return(this);
	}

	public static DataFlowConnection CreateForPool() => new DataFlowConnection();

	/// <summary>
	/// Rank and depth share the base counter: GetRank increments it and GetDepth decrements it,
	/// each returning the base call's result.
	/// </summary>
	int CallOptions.GetRank() => Increment();
	int CallOptions.GetDepth() => Decrement();
	int CallOptions.ConnectionId => ConnectionId;
	string CallOptions.NetworkProtocol => NetworkProtocol;
	ILogSink CallOptions.Log => Log;
	DataRequestBase CallOptions.Request => Request;
	bool CallOptions.DataFlowHistoryEnabled => DataFlowHistoryEnabled;
	bool CallOptions.IsReady => IsFaulted;
	void CallOptions.Accept(NodeValue value) => RecordPair(value);
	void CallOptions.AcceptWith(IDataFlowNode node, object value) => RecordPair(node, value);
	string CallOptions.FormatHistory() => FormatHistory();
}
