/*
 * Runs a per-item action as a dataflow node that produces no output value. ProcessAsync calls the
 * task-returning action and Process calls the synchronous one, each with the item's context. On
 * success both return one static Unit result, or a completed task of it, which is built once for
 * each TData. Only unfinished or failed async actions pay for a continuation.
 */
using System;
using System.Threading.Tasks;

internal partial class AsyncActionNode<TData> : TransformNode<TData, Unit, object>
{
	private readonly Func<TData, CallOptions, Task> _executionAction;
	private readonly Action<TData, CallOptions> _executionActionSync;
	private readonly Func<Task, OutputMessage<object, Unit>> _completionTaskToResultTaskContinuation;
	private readonly bool _isOrdered;

	/// <summary>
	/// Both overloads pass an accept-all filter, so every item reaches the action.
	/// </summary>
	public AsyncActionNode(Func<TData, Task> forwardAction, NodeSettings dataFlow)
		: this(forwardAction, dataFlow, DefaultFilters.FilterDefaults<TData>.AcceptAll)
	{
	}

	public AsyncActionNode(Func<TData, CallOptions, Task> forwardAction, NodeSettings dataFlow)
		: this(forwardAction, dataFlow, DefaultFilters.FilterDefaults<TData>.AcceptAll)
	{
	}

	protected override Task<OutputMessage<object, Unit>> ProcessAsync(DataFlowInput<TData> data, object dataFlowInfo)
	{
		var d = data.Input;
		var t = _executionAction(d, data.Context);

		// An action that has already finished successfully reuses the shared completed task, so no
		// continuation is allocated; a faulted or cancelled task goes through the continuation so its
		// outcome is observed.
		if (t.Status != TaskStatus.RanToCompletion)
			return TaskExtensions2.ContinueWithFunc(t, _completionTaskToResultTaskContinuation);

		return AsyncActionNode<TData>._completedTask;
	}

	/// <summary>
	/// An exception from the synchronous action reaches the caller directly instead of being held
	/// in a task.
	/// </summary>
	protected override OutputMessage<object, Unit> Process(DataFlowInput<TData> data, object dataFlowInfo)
	{
		var d = data.Input;
		_executionActionSync(d, data.Context);
		return AsyncActionNode<TData>._completedResult;
	}

	protected override bool IsSink => true;

	protected override bool IsOrdered => _isOrdered;

	[Sensitive]
	private static readonly OutputMessage<object, Unit>
		_completedResult = OutputBuilder.CreateSingle<Unit, object>(null, Unit.Default);

	/// <summary>
	/// This is shared by every instance with the same TData, so a successful async call allocates
	/// no task.
	/// </summary>
	private static readonly Task<OutputMessage<object, Unit>>
		_completedTask = CompletedTasks.FromResult(AsyncActionNode<TData>._completedResult);
}
