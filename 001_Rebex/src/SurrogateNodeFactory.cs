using System;
using System.Threading.Tasks;

internal static class SurrogateNodeFactory
{
	/// <summary>
	/// Only forwards to DataFlowNodes.CreateSurrogate, with the inner node's output fixed to Unit.
	/// </summary>
	public static CompletionSurrogateNode<T> Create<T>(DataFlowBlock<T, Unit> innerNode, Func<Task> completedAction, Func<Exception, Task> faultedAction, AtomicLatch useSurrogateActions)
		=> DataFlowNodes.CreateSurrogate(innerNode, completedAction, faultedAction, useSurrogateActions);
}
