/*
 * Holds shared message texts for dataflow errors and hands out node ids from one static counter.
 */
using System.Threading;

abstract class DataflowBase
{
	public const string CriticalErrorFormat = "Critical dataflow error - {0}. Next node {1} is completed.";
	public const string CouldNotStartNodeMessage = "Could not start node. ";
	public const string CouldNotStopNodeMessage = "Could not stop node. Ensure that node was started. ";
	public const string CouldNotAddItemMessage = "Could not add item. Node does not running.";
	public const string NodeIdFormat = "Node: - Id: #{0}";
	static int generateId;
	/// <summary>
	/// Interlocked.Increment gives concurrent callers distinct ids, starting at 1.
	/// </summary>
	protected static int NextId()
	{
		return System.Threading.Interlocked.Increment(ref generateId);
	}
}
