using System;
using System.Threading.Tasks;

internal static class DataFlowBlockFactory
{
	/// <summary>A sink node that runs the action on every item its filter takes.</summary>
	public static DataFlowBlock<T, Unit> Create<T>(Func<T, CallOptions, Task> action, NodeSettings settings, Func<T, CallOptions, bool> filter)
		=> new AsyncActionNode<T>(action, settings, filter);
}
