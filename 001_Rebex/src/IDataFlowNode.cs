using System;
using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// A node of a data flow: its name, the nodes it passes its output to, and its completion.
/// CompleteNode ends the node's input (queued items are still processed); OnCompleted and
/// OnFaulted are the signals a source passes on when it has finished or failed.
/// </summary>
internal interface IDataFlowNode
{
	string Name { get; set; }

	IEnumerable<IDataFlowNode> Targets { get; }

	/// <summary>Finishes when the node has processed its last item, or has failed.</summary>
	Task InnerCompletion { get; }

	void CompleteNode();

	void OnCompleted();

	void OnFaulted(Exception exception);

	Task Completion => InnerCompletion;

	void Complete() => CompleteNode();

	void Fault(Exception exception) => OnFaulted(exception);
}
