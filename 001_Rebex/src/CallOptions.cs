using System.Collections.Concurrent;
using System.Collections.Generic;

/// <summary>
/// The context a data flow item travels with: the connection id and protocol, the request it
/// serves, the log, the properties shared along the flow and, when enabled, the history of the
/// values the nodes produced. GetRank adds a reference to the context (one more node holds the
/// item) and GetDepth releases one.
/// </summary>
internal interface CallOptions
{
	/// <summary>The connection id.</summary>
	int ConnectionId { get; }

	/// <summary>The network protocol.</summary>
	string NetworkProtocol { get; }

	ILogSink Log { get; }

	DataRequestBase Request { get; }

	/// <summary>Whether the history of node values is recorded.</summary>
	bool DataFlowHistoryEnabled { get; }

	ConcurrentDictionary<object, object> Properties { get; }

	bool IsReady { get; }

	void Accept(NodeValue value);

	void AcceptWith(IDataFlowNode node, object value);

	/// <summary>The recorded history as text.</summary>
	string FormatHistory();

	int GetRank();

	int GetDepth();

	DataRequestBase Context => Request;
}
