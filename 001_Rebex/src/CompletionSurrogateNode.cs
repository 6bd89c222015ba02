/*
 * Wraps an inner node that takes no output. Data, links, names and targets are forwarded to the
 * inner node, while completion is tracked in a separate result source. When the node completes or
 * faults, the outcome is first stored in that source. It is then handed to the inner node, unless
 * the shared useSurrogateActions latch is locked. In that case the matching surrogate action runs
 * instead, gated by its own latch, and the caller waits for it. CompleteAsync and
 * FinishIfCompleted replay the stored outcome through the same OnCompleted and OnFaulted paths.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rebex.Utils.Functional;

internal class CompletionSurrogateNode<TData> : DataFlowBlock<TData, Unit>, Hook<TData>, IDataFlowNode
{
	private readonly DataFlowBlock<TData, Unit> _innerNode;
	/// <summary>
	/// This latch is supplied by the caller and can be shared, so another party decides whether
	/// surrogate actions replace the inner node's completion handling.
	/// </summary>
	private readonly AtomicLatch _useSurrogateActions;
	private readonly Func<Task> _surrogateCompleteAction;
	private readonly Func<Exception, Task> _surrogateFaultedAction;
	/// <summary>
	/// This latch gates the surrogate actions: a call whose TryAcquire fails returns without
	/// running one.
	/// </summary>
	private readonly AtomicLatch _surrogateLatch;
	private readonly AtomicLatch _startLatch;
	private ResultSource<object> _completionSource;

	public CompletionSurrogateNode(DataFlowBlock<TData, Unit> innerNode, Func<Task> surrogateCompleteAction, Func<Exception, Task> surrogateFaultedAction, AtomicLatch useSurrogateActions)
	{
		if (innerNode == null) throw new ArgumentNullException(nameof(innerNode));
		if (surrogateCompleteAction == null) throw new ArgumentNullException(nameof(surrogateCompleteAction));
		if (surrogateFaultedAction == null) throw new ArgumentNullException(nameof(surrogateFaultedAction));
		if (useSurrogateActions == null) throw new ArgumentNullException(nameof(useSurrogateActions));

		_innerNode = innerNode;
		_surrogateCompleteAction = surrogateCompleteAction;
		_startLatch = new AtomicLatch();
		_surrogateLatch = new AtomicLatch();
		_surrogateFaultedAction = surrogateFaultedAction;
		_useSurrogateActions = useSurrogateActions;
		_completionSource = new ResultSource<object>();
	}

	public ResultSource<object> CompletionSource
	{
		get => _completionSource;
		private set => _completionSource = value;
	}

	public Task Completion => CompletionSource.Task;

	public void LinkTo(Hook<Unit> slaveLink)
		=> _innerNode.LinkTo(slaveLink);

	/// <summary>
	/// Only a call whose TryAcquire on the start latch succeeds completes the inner node; a call
	/// that fails to acquire it does nothing.
	/// </summary>
	public void CompleteNode()
	{
		if (_startLatch.TryAcquire())
			_innerNode.CompleteNode();
	}

	/// <summary>
	/// The result is stored before dispatch, so Completion finishes on the surrogate path too.
	/// </summary>
	public void OnCompleted()
	{
		var r = _completionSource.TrySetResult(null);

		if (!_useSurrogateActions.IsLocked)
		{
			_innerNode.OnCompleted();
			return;
		}

		if (!_surrogateLatch.TryAcquire()) return;

		// Blocks the calling thread until the task of the guarded surrogate action finishes.
		FuncUtils.WithTaskExceptionGuard(_surrogateCompleteAction).Wait();
	}

	public void OnFaulted(Exception exception)
	{
		var r = _completionSource.TrySetException(exception);

		if (!_useSurrogateActions.IsLocked)
		{
			_innerNode.OnFaulted(exception);
			return;
		}

		if (!_surrogateLatch.TryAcquire()) return;

		FuncUtils.WithTaskExceptionGuard(_surrogateFaultedAction, exception).Wait();
	}

	public Task SendAsync(TData item, CallOptions dataFlowPostInfo)
		=> _innerNode.SendAsync(item, dataFlowPostInfo);

	public void Post(TData item, CallOptions dataFlowPostInfo)
		=> _innerNode.Post(item, dataFlowPostInfo);

	public bool Offer(TData item, CallOptions dataFlowPostInfo)
		=> _innerNode.Offer(item, dataFlowPostInfo);

	public IEnumerable<IDataFlowNode> Targets => _innerNode.Targets;

	public string Name
	{
		get => _innerNode.Name;
		set => _innerNode.Name = value;
	}

	public Task InnerCompletion => _innerNode.InnerCompletion;

	/// <summary>
	/// This does nothing until Completion has finished; afterwards it replays the outcome without
	/// waiting.
	/// </summary>
	public void FinishIfCompleted()
	{
		if (Completion.IsCompleted == false)
			return;

		EndInternal();
	}

	/// <summary>
	/// Waits for this node's own Completion, through the exception guard, and then replays its
	/// outcome.
	/// </summary>
	public async Task CompleteAsync()
	{
		await FuncUtils.WithTaskExceptionGuard(TaskEnd)
			.ConfigureAwait(false);

		EndInternal();
	}

	private void EndInternal()
	{
		if (Completion.IsFaulted)
		{
			OnFaulted(Completion.Exception);
			return;
		}

		// A cancelled completion is also routed to OnFaulted, with Completion.Exception as the
		// argument.
		if (Completion.IsCanceled)
		{
			OnFaulted(Completion.Exception);
			return;
		}

		OnCompleted();
	}

	private Task TaskEnd() => Completion;
}
