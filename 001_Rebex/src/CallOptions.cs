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
	int Priority { get; }

	/// <summary>The network protocol.</summary>
	string Label { get; }

	ILogSink Options { get; }

	DataRequestBase Node { get; }

	/// <summary>Whether the history of node values is recorded.</summary>
	bool IsRunning { get; }

	ConcurrentDictionary<object, object> Properties { get; }

	bool IsReady { get; }

	void Accept(NodeValue value);

	void AcceptWith(IDataFlowNode node, object value);

	/// <summary>The recorded history as text.</summary>
	string GetName();

	int GetRank();

	int GetDepth();

	int mvy => Priority;

	ILogSink mwa => Options;

	DataRequestBase mwb => Node;

	DataRequestBase Context => Node;

	bool mwf => IsRunning;

	string fkl() => GetName();
}
