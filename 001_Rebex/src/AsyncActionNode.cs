using System;
using System.Threading.Tasks;

internal partial class AsyncActionNode<TData>
{
	public AsyncActionNode(Func<TData, CallOptions, Task> forwardAction, NodeSettings dataFlow, Func<TData, CallOptions, bool> filter)
		: base(dataFlow, filter)
	{
		if (forwardAction == null) throw new ArgumentNullException(nameof(forwardAction));

		_executionAction = forwardAction;
		// The synchronous path blocks on the task the action returns.
		_executionActionSync = (item, options) => forwardAction(item, options).WaitUnwrapped();
		// A faulted or cancelled action surfaces here, so the node sees its failure.
		_completionTaskToResultTaskContinuation = task =>
		{
			task.WaitUnwrapped();
			return _completedResult;
		};
		_isOrdered = dataFlow.IsOrdered;
	}

	public AsyncActionNode(Func<TData, Task> forwardAction, NodeSettings dataFlow, Func<TData, CallOptions, bool> filter)
		: this(IgnoreOptions(forwardAction), dataFlow, filter)
	{
	}

	private static Func<TData, CallOptions, Task> IgnoreOptions(Func<TData, Task> forwardAction)
	{
		// The check is made here because the wrapping lambda is never null, so the other
		// constructor's null check could not catch a null action.
		if (forwardAction == null) throw new ArgumentNullException(nameof(forwardAction));
		return (item, options) => forwardAction(item);
	}
}
