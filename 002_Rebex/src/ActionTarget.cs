using System;
using System.Threading.Tasks;

/// <summary>
/// Dataflow block which invokes an action for each consumed item.
/// </summary>
/// <typeparam name="t">Type of the consumed item.</typeparam>
internal partial class ActionTarget<t> : DataflowBlockBase<t, Unit, object>
{
	private readonly Func<t, IFlowContext, Task> asyncAction;
	private readonly Action<t, IFlowContext> syncAction;
	private readonly Func<Task, OutputBatch<object, Unit>> completionSelector;
	private readonly bool isAsync;

	[Persisted]
	private static readonly OutputBatch<object, Unit> EmptyResult = OutputFactory.CreateSingleOutput<Unit, object>(null, Unit.kgd);
	private static readonly Task<OutputBatch<object, Unit>> CompletedResult = CompletedTasks.fgt<OutputBatch<object, Unit>>(EmptyResult);

	public ActionTarget(Func<t, Task> action, HandlerOptions options) : this(action, options, Predicates.AlwaysTrue<t>.Predicate) { }

	public ActionTarget(Func<t, IFlowContext, Task> action, HandlerOptions options) : this(action, options, Predicates.AlwaysTrue<t>.Predicate) { }

	/// <inheritdoc />
	protected override Task<OutputBatch<object, Unit>> ProcessAsync(DataFlowInput<t> input, object state)
	{
		// The returned task must not be null, or the next line throws.
		Task task = asyncAction(input.Input, input.Context);
		// An action that finishes synchronously and successfully reuses the cached completed result and allocates
		// no continuation.
		if (task.Status == TaskStatus.RanToCompletion)
			return CompletedResult;
		return TaskExtensions2.ThenSelect<OutputBatch<object, Unit>>(task, completionSelector);
	}

	/// <inheritdoc />
	protected override OutputBatch<object, Unit> Process(DataFlowInput<t> input, object state)
	{
		// The synchronous path always returns the same shared empty output.
		syncAction(input.Input, input.Context);
		return EmptyResult;
	}

	/// <inheritdoc />
	protected override bool IsSynchronous => true;

	/// <inheritdoc />
	protected override bool IsAsync => isAsync;
}
