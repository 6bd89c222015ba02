/*
 * Declares the dataflow exception with the usual constructor set, including the serialization one.
 * It also declares a base class that holds shared node message texts and issues node ids from one
 * process-wide counter.
 */
using System;
using System.Threading;

internal class DataFlowException : Exception
{
	public DataFlowException()
	{ }
	public DataFlowException(string message) : base(message) { }
	public DataFlowException(string message, Exception innerException) : base(message, innerException) { }
	protected DataFlowException(
		System.Runtime.Serialization.SerializationInfo info,
		System.Runtime.Serialization.StreamingContext context)
		: base(info, context) { }
}

internal abstract class NodeBase2
{
	/// <summary>
	/// {0} takes the error description and {1} the next node.
	/// </summary>
	public const string CriticalErrorMessage = "Critical dataflow error - {0}. Next node {1} is completed.";
	public const string CouldNotStartMessage = "Could not start node. ";
	public const string CouldNotStopMessage = "Could not stop node. Ensure that node was started. ";
	public const string CouldNotAddMessage = "Could not add item. Node does not running.";
	public const string NodeIdFormat = "Node: - Id: #{0}";

	private static int _nodeIdCounter;
	/// <summary>
	/// Interlocked keeps ids unique across threads. The first id is 1, and after int.MaxValue the
	/// counter wraps to negative values.
	/// </summary>
	protected static int NextNodeId() => Interlocked.Increment(ref _nodeIdCounter);
}
