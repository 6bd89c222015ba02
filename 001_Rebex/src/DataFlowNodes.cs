using System;
using System.Threading.Tasks;

internal static class DataFlowNodes
{
	/// <summary>
	/// Wraps a node so that, while the latch is held, its completion and fault run the given
	/// actions instead of reaching the node.
	/// </summary>
	public static CompletionSurrogateNode<T> CreateSurrogate<T>(DataFlowBlock<T, Unit> innerNode, Func<Task> completedAction, Func<Exception, Task> faultedAction, AtomicLatch useSurrogateActions)
		=> new CompletionSurrogateNode<T>(innerNode, completedAction, faultedAction, useSurrogateActions);
}
