/*
 * Wraps an inner flow block, forwarding linking, messages, name and identity to it while
 * intercepting end-of-flow signals. Each completion or fault is first recorded in this node's own
 * TaskCompleter. It is then routed by the shared useSurrogateActions flag: to the inner node when
 * the flag is clear, otherwise to one surrogate callback that the caller waits on.
 * ProcessCompletion and CompleteAsync later replay the recorded outcome through the same routing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rebex.Utils.Functional;

/// <summary>
/// Wraps a node and optionally completes it through surrogate actions.
/// </summary>
internal class CompletionGuardNode<t> : FlowBlock<t, Unit>, ChannelSource<t>, ChannelCloser
{
	private readonly FlowBlock<t, Unit> innerNode;
	private readonly AtomicFlag completeFlag;
	private readonly Func<Task> surrogateCompleteAction;
	private readonly Func<Exception, Task> surrogateFaultedAction;
	/// <summary>
	/// Passed in rather than created, so it can be shared and set elsewhere; it is read on every
	/// OnCompleted or OnFaulted call, so changing it later changes the routing.
	/// </summary>
	private readonly AtomicFlag useSurrogateActions;
	/// <summary>
	/// One flag covers both surrogate callbacks, so after either has run, neither runs again.
	/// </summary>
	private readonly AtomicFlag surrogateCallFlag;

	public CompletionGuardNode(FlowBlock<t, Unit> innerNode, Func<Task> surrogateCompleteAction, Func<Exception, Task> surrogateFaultedAction, AtomicFlag useSurrogateActions)
	{
		if (innerNode == null)
			throw new ArgumentNullException(nameof(innerNode));
		if (surrogateCompleteAction == null)
			throw new ArgumentNullException(nameof(surrogateCompleteAction));
		if (surrogateFaultedAction == null)
			throw new ArgumentNullException(nameof(surrogateFaultedAction));
		if (useSurrogateActions == null)
			throw new ArgumentNullException(nameof(useSurrogateActions));
		this.innerNode = innerNode;
		this.surrogateCompleteAction = surrogateCompleteAction;
		this.surrogateFaultedAction = surrogateFaultedAction;
		this.useSurrogateActions = useSurrogateActions;
		Completion = new TaskCompleter<object>();
		completeFlag = new AtomicFlag();
		surrogateCallFlag = new AtomicFlag();
	}

	/// <summary>
	/// Gets the completion source.
	/// </summary>
	public TaskCompleter<object> Completion { get; private set; }

	/// <summary>
	/// Gets the completion task.
	/// </summary>
	public Task CompletionTask => Completion.Task;

	/// <inheritdoc />
	public void LinkTo(ChannelSource<Unit> target)
	{
		innerNode.LinkTo(target);
	}

	/// <inheritdoc />
	public void Complete()
	{
		// Only the first Complete call reaches the inner node; repeated calls do nothing.
		if (completeFlag.TryAcquire())
			innerNode.Complete();
	}

	/// <inheritdoc />
	public void OnCompleted()
	{
		// The outcome is recorded before routing, so CompletionTask reflects it even when a
		// surrogate takes over from the inner node.
		Completion.TrySetResult(null);
		if (!useSurrogateActions.IsSet)
		{
			innerNode.OnCompleted();
			return;
		}
		// Wait blocks the calling thread until the surrogate's task finishes.
		if (surrogateCallFlag.TryAcquire())
			FuncUtils.WithTaskExceptionGuard(surrogateCompleteAction).Wait();
	}

	/// <inheritdoc />
	public void OnFaulted(Exception e)
	{
		Completion.TrySetException(e);
		if (!useSurrogateActions.IsSet)
		{
			innerNode.OnFaulted(e);
			return;
		}
		if (surrogateCallFlag.TryAcquire())
			FuncUtils.WithTaskExceptionGuard<Exception>(surrogateFaultedAction, e).Wait();
	}

	/// <inheritdoc />
	public Task OfferAsync(t message, IFlowContext context)
	{
		return innerNode.OfferAsync(message, context);
	}

	/// <inheritdoc />
	public void Post(t message, IFlowContext context)
	{
		innerNode.Post(message, context);
	}

	/// <inheritdoc />
	public bool OfferMessage(t message, IFlowContext context)
	{
		return innerNode.OfferMessage(message, context);
	}

	/// <inheritdoc />
	public IEnumerable<ChannelCloser> LinkedTargets => innerNode.LinkedTargets;

	/// <inheritdoc />
	public string Name
	{
		get => innerNode.Name;
		set => innerNode.Name = value;
	}

	/// <inheritdoc />
	public Task Identity => innerNode.Identity;

	/// <summary>
	/// Finishes the node when the completion task is already done.
	/// </summary>
	public void ProcessCompletion()
	{
		// Does nothing while no outcome has been recorded.
		if (!CompletionTask.IsCompleted)
			return;
		FinishCompletion();
	}

	/// <summary>
	/// Waits for the completion task and finishes the node.
	/// </summary>
	public async Task CompleteAsync()
	{
		// Waits for the recorded outcome and then replays it. With surrogates active, the replay
		// invokes no callback because surrogateCallFlag is already taken.
		await FuncUtils.WithTaskExceptionGuard(new Func<Task>(GetCompletionTask)).ConfigureAwait(false);
		FinishCompletion();
	}

	/// <summary>
	/// Completes or faults the node according to the completion task.
	/// </summary>
	private void FinishCompletion()
	{
		// A canceled task is routed as a fault; its Exception property is null, so OnFaulted
		// receives null.
		if (CompletionTask.IsFaulted || CompletionTask.IsCanceled)
		{
			OnFaulted(CompletionTask.Exception);
			return;
		}
		OnCompleted();
	}

	private Task GetCompletionTask()
	{
		return CompletionTask;
	}
}
