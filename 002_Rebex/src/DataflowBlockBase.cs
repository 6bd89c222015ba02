/*
 * Runs a dataflow node that takes requests into a buffer, processes them one at a time on a
 * background task, and forwards each response to linked downstream nodes that accept it. A start
 * count and an atomic state field (created, linking, starting, running, stopping, stopped,
 * faulted) control when requests may be added and when stopping actually happens. Start links and
 * starts downstream nodes before the processing loop, which waits on the start signal. Complete or
 * Abort cancels the loop, then fails leftover inputs and passes the completion or error on to
 * every linked node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rebex.Utils.Functional;

internal abstract partial class DataflowBlockBase<TRequest, TResponse, TResource> : DataflowBase, FlowBlock<TRequest, TResponse>, ChannelSource<TRequest>, ChannelCloser
{
	private const int STATE_CREATED = 1;
	private const int STATE_RUNNING = 2;
	private const int STATE_STOPPING = 3;
	private const int STATE_STOPPED = 4;
	private const int STATE_LINKING = 5;
	private const int STATE_FAULTED = 6;
	private const int STATE_STARTING = 7;

	private readonly HandlerOptions nodeSettings;
	private readonly Func<TRequest, IFlowContext, bool> predicate;
	private readonly TaskCompletionSource<object> completionSource;
	private readonly ExecutionMode executionMode;
	private readonly CancellationTokenSource cancellationSource;
	private readonly int instanceId;
	private readonly ThreadSafeList<ChannelSource<TResponse>> targets;

	private string name;
	private Task internalTask;
	private int startCount;
	private int state;

	private readonly TaskCompletionSource<object> startSource;
	private LinkedTarget[] links;

	private readonly AsyncProducerConsumerCollection<DataFlowInput<TRequest>> queue;
	/// <summary>
	/// Holds the same object as queue in Strict or Loose mode; otherwise it is an unbounded buffer
	/// and queue stays null, which is how RunAsync picks its take method.
	/// </summary>
	private readonly IChannelQueue<DataFlowInput<TRequest>> buffer;

	protected abstract Task<OutputBatch<TResource, TResponse>> ProcessAsync(DataFlowInput<TRequest> input, TResource resource);

	protected abstract OutputBatch<TResource, TResponse> Process(DataFlowInput<TRequest> input, TResource resource);

	protected DataflowBlockBase(
		Func<TRequest, IFlowContext, bool> predicate,
		HandlerOptions nodeSettings,
		params ChannelSource<TResponse>[] nextNodes)
	{
		if (nodeSettings == null)
		{
			throw new ArgumentNullException(nameof(nodeSettings));
		}

		if (nextNodes == null)
		{
			throw new ArgumentNullException(nameof(nextNodes));
		}

		this.nodeSettings = nodeSettings;
		executionMode = nodeSettings.State;
		// A zero (unset) mode falls back to Cooperative, where the node stops only when its start
		// count returns to zero.
		if (executionMode == 0)
		{
			executionMode = ExecutionMode.Cooperative;
		}

		this.predicate = predicate ?? Predicates.AlwaysTrue<TRequest>.Predicate;

		targets = new ThreadSafeList<ChannelSource<TResponse>>();
		foreach (var node in nextNodes)
		{
			targets.Add(node);
		}

		if (this.nodeSettings.Mode == GuaranteeMode.Strict ||
			this.nodeSettings.Mode == GuaranteeMode.Loose)
		{
			// The flag passes whether the mode is Strict, so Strict and Loose share one collection
			// type that differs only in that setting.
			queue = new AsyncProducerConsumerCollection<DataFlowInput<TRequest>>(nodeSettings.Mode == GuaranteeMode.Strict);
			buffer = queue;
		}
		else
		{
			buffer = new UnboundedBuffer<DataFlowInput<TRequest>>();
		}

		completionSource = new TaskCompletionSource<object>();
		cancellationSource = new CancellationTokenSource();

		state = STATE_CREATED;
		startCount = 0;

		instanceId = NextId();
		name = FormatName(instanceId);

		startSource = new TaskCompletionSource<object>();
		links = null;
	}

	protected DataflowBlockBase(
		Func<TRequest, bool> predicate,
		Optional<ChannelSource<TResponse>> nextNodes)
		: this(predicate, Enumerable.ToArray(OptionalExtensions.ToEnumerable(nextNodes)))
	{ }

	protected DataflowBlockBase(
		Func<TRequest, IFlowContext, bool> predicate,
		Optional<ChannelSource<TResponse>> nextNodes)
		: this(predicate, HandlerOptions.Default, Enumerable.ToArray(OptionalExtensions.ToEnumerable(nextNodes)))
	{ }

	protected CancellationToken CancellationToken => cancellationSource.Token;

	protected IChannelQueue<DataFlowInput<TRequest>> Buffer => buffer;

	protected virtual bool IsSynchronous => false;

	protected virtual bool IsAsync => true;

	protected Task FinishedTask => startSource.Task;

	public void ConnectDownstream(ChannelSource<TResponse> connectNode)
	{
		if (connectNode == null)
		{
			throw new ArgumentNullException(nameof(connectNode));
		}

		// The Created to Linking swap makes a concurrent Start fail its own Created check while
		// the target is added, so links are only changed on a node that has not started.
		if (!SetState(STATE_CREATED, STATE_LINKING) || IsSynchronous)
		{
			throw new InvalidOperationException();
		}

		targets.Add(connectNode);

		if (!SetState(STATE_LINKING, STATE_CREATED))
		{
			throw new InvalidOperationException();
		}
	}

	public void Start()
	{
		try
		{
			// A repeated Start only raises the count, so each starter must later call Complete or
			// Abort before a cooperative node really stops.
			if (IsStarting() || IsRunning())
			{
				IncrementStartCount();
				return;
			}

			if (!SetState(STATE_CREATED, STATE_STARTING))
			{
				throw new InvalidOperationException(CouldNotStartNodeMessage + Name);
			}

			IncrementStartCount();

			// The links snapshot is taken once here; targets added later are never used by this
			// node.
			links = targets.Select(target => new LinkedTarget(target)).ToArray();
			for (var i = 0; i < links.Length; i++)
			{
				links[i].Target.Start();
			}

			InitializeInternalTask();

			if (!SetState(STATE_STARTING, STATE_RUNNING))
			{
				throw new InvalidOperationException(CouldNotStartNodeMessage + Name);
			}
		}
		catch (Exception e)
		{
			// If the exception is set first, the TrySetResult in finally has no effect, so
			// FinishedTask ends faulted and RunAsync does not run its loop.
			startSource.TrySetException(e);
		}
		finally
		{
			startSource.TrySetResult(null);
		}
	}

	public void Complete()
	{
		// Complete and Abort share the stop path and differ only in what each target is told and
		// how Completion ends.
		BeginStop(target => target.Complete(), SetCompleted);
	}

	public void Abort(Exception e)
	{
		BeginStop(target => target.Abort(e), () => completionSource.TrySetException(e));
	}

	public Task RequestAsync(TRequest rq, IFlowContext flow)
	{
		var request = CreateInput(rq, flow);
		return Buffer.AddAsync(request);
	}

	public void Request(TRequest rq, IFlowContext flow)
	{
		var request = CreateInput(rq, flow);
		Buffer.Add(request);
	}

	public virtual bool AcceptsRequest(TRequest request, IFlowContext flow)
	{
		return IsRunning() && predicate(request, flow);
	}

	public IEnumerable<ChannelCloser> LinkedTargets => targets.ToArray();

	public string Name
	{
		get => name;
		set
		{
			if (string.IsNullOrEmpty(value))
			{
				throw new ArgumentException(nameof(value));
			}

			name = value;
		}
	}

	public Task Completion => completionSource.Task;

	public Task GetExecutionTask() => GetInternalCompletionTask();

	public override string ToString()
	{
		return Name;
	}

	protected virtual Task GetInternalCompletionTask()
	{
		return internalTask;
	}

	protected virtual void InitializeInternalTask()
	{
		internalTask = CompletedTasks.StartNew(() => RunAsync()).Unwrap();
	}

	private void BeginStop(Action<ChannelCloser> targetAction, Action finish)
	{
		if (!TryBeginStop())
		{
			return;
		}

		CancelProcessing();
		// The cleanup waits for the processing task to end after cancellation, so pending inputs
		// are failed only once the loop and drain are done.
		TaskExtensions2.ThenRun(GetExecutionTask(), _ => OnStopped(targetAction, finish));
	}

	private void OnStopped(Action<ChannelCloser> targetAction, Action finish)
	{
		try
		{
			FailPendingInputs();
			Buffer.Dispose();

			// Each target gets its own try so one failing target cannot keep the rest from being
			// told to complete or abort.
			for (var i = 0; i < links.Length; i++)
			{
				try
				{
					targetAction(links[i].Target);
				}
				catch (Exception)
				{
				}
			}
		}
		catch (Exception)
		{
		}
		finally
		{
			// Stopped is set and finish runs in finally, so Completion is settled even if cleanup
			// throws.
			SetState(STATE_STOPPING, STATE_STOPPED);
			finish();
		}
	}

	private void FailPendingInputs()
	{
		try
		{
			var pending = Buffer.ToArray();
			EnumerableExtensions.Peek(pending, FinalizeInput);
		}
		catch (Exception)
		{
		}
	}

	private static void FinalizeInput(DataFlowInput<TRequest> input)
	{
		var inputState = input.Context.State;
		try
		{
			// Pending inputs are completed, not failed; only when completing throws is the
			// exception recorded, guarded so a second failure is not thrown from here.
			inputState.Complete();
		}
		catch (Exception e)
		{
			FuncUtils.WithExceptionGuard(() => inputState.SetException(e));
		}
	}

	private bool TryBeginStop()
	{
		// A faulted node stops at once, whatever its start count.
		if (SetState(STATE_FAULTED, STATE_STOPPING))
		{
			return true;
		}

		// Example: started twice, the count is 2; the first Complete leaves 1 and returns false,
		// the second leaves 0 and moves Running to Stopping.
		var remaining = DecrementStartCount();

		// Independent mode ignores outstanding starters and stops on the first request while
		// running.
		if (executionMode == ExecutionMode.Independent && SetState(STATE_RUNNING, STATE_STOPPING))
		{
			return true;
		}

		// Below zero means more stops than starts; the node then throws.
		if (remaining < 0)
		{
			Interlocked.CompareExchange(ref startCount, remaining, 0);
			throw new InvalidOperationException(CouldNotStopNodeMessage + Name);
		}

		if (remaining != 0)
		{
			return false;
		}

		return SetState(STATE_RUNNING, STATE_STOPPING);
	}

	private static string FormatName(int id)
	{
		return StringFormatter.Format(NodeIdFormat, new object[] { id });
	}

	private int IncrementStartCount() => Interlocked.Increment(ref startCount);

	private int DecrementStartCount() => Interlocked.Decrement(ref startCount);

	private void CancelProcessing() => cancellationSource.Cancel();

	private bool IsRunning() => GetState() == STATE_RUNNING;

	private bool IsStarting() => GetState() == STATE_STARTING;

	/// <summary>
	/// Exchanging 0 only when the state is already 0 acts as an atomic read, since no state
	/// constant is 0 and nothing is ever written.
	/// </summary>
	private int GetState() => Interlocked.CompareExchange(ref state, 0, 0);

	private bool SetState(int expected, int value)
	{
		return Interlocked.CompareExchange(ref state, value, expected) == expected;
	}

	private async Task DrainAsync(IEnumerable<DataFlowInput<TRequest>> inputs, TResource resource)
	{
		var current = resource;
		foreach (var input in inputs)
		{
			try
			{
				// Each drained input gets the resource returned by the one before, so state
				// carried in the resource survives the drain; a failure is reported to that input
				// and the drain goes on.
				current = await ProcessInputAsync(input, current).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				input.Context.State.ReportError(e);
			}
		}
	}

	private async Task<TResource> ProcessInputAsync(DataFlowInput<TRequest> input, TResource resource)
	{
		var batch = default(OutputBatch<TResource, TResponse>);
		Exception error = null;
		var context = input.Context;

		// The trace is written in finally, so both successful batches and exceptions are recorded
		// before the exception reaches the caller.
		try
		{
			try
			{
				if (IsAsync)
				{
					batch = await ProcessAsync(input, resource).ConfigureAwait(false);
				}
				else
				{
					batch = Process(input, resource);
				}
			}
			catch (Exception e)
			{
				error = e;
				input.Context.State.ReportError(e);
				throw;
			}
		}
		finally
		{
			RecordTrace(batch, context, error);
		}

		// Synchronous blocks return their batch without forwarding it to linked targets.
		if (!IsSynchronous)
		{
			await NotifyAsync(batch, context).ConfigureAwait(false);
		}

		// The resource returned in the batch becomes the input resource for the next request,
		// threading it through the loop.
		return batch.Source;
	}

	private TResource ProcessInput(DataFlowInput<TRequest> input, TResource resource)
	{
		var batch = default(OutputBatch<TResource, TResponse>);
		Exception error = null;
		var context = input.Context;

		try
		{
			batch = Process(input, resource);
		}
		catch (Exception e)
		{
			error = e;
			input.Context.State.ReportError(e);
			throw;
		}
		finally
		{
			RecordTrace(batch, context, error);
		}

		if (!IsSynchronous)
		{
			Distribute(batch, context);
		}

		return batch.Source;
	}

	private void RecordTrace(OutputBatch<TResource, TResponse> batch, IFlowContext context, Exception error)
	{
		if (context == null || !context.IsTracked)
		{
			return;
		}

		if (error != null)
		{
			context.Record(this, error);
			return;
		}

		// A finished batch records its single item; otherwise the whole outputs collection is
		// recorded.
		context.Record(this, batch.IsDone ? (object)batch.Item : batch.Outputs);
	}

	private async Task NotifyAsync(OutputBatch<TResource, TResponse> batch, IFlowContext context)
	{
		if (batch.IsDone)
		{
			await OfferAsync(context, batch.Item).ConfigureAwait(false);
			return;
		}

		foreach (var output in batch.Outputs)
		{
			await OfferAsync(context, output).ConfigureAwait(false);
		}
	}

	private void Distribute(OutputBatch<TResource, TResponse> batch, IFlowContext context)
	{
		if (batch.IsDone)
		{
			Post(context, batch.Item);
			return;
		}

		foreach (var output in batch.Outputs)
		{
			Post(context, output);
		}
	}

	private async Task OfferAsync(IFlowContext context, TResponse output)
	{
		// Every link is asked before anything is sent, so a completed target that refuses fails
		// the output before any target receives it.
		EnsureAccepted(context, output);

		for (var i = 0; i < links.Length; i++)
		{
			await links[i].SendToTargetAsync(output, context).ConfigureAwait(false);
		}
	}

	private void EnsureAccepted(IFlowContext context, TResponse output)
	{
		for (var i = 0; i < links.Length; i++)
		{
			var link = links[i];
			// A refusal alone only skips that target; it is an error only when the refusing target
			// has also completed.
			if (!link.TryAccept(output, context) && link.IsTargetCompleted)
			{
				context.State.Complete();
				throw new DataflowException(StringFormatter.Format(CriticalErrorFormat, new object[] { Name, link.Target.Name }));
			}
		}
	}

	private void Post(IFlowContext context, TResponse output)
	{
		EnsureAccepted(context, output);

		for (var i = 0; i < links.Length; i++)
		{
			links[i].PostToTarget(output, context);
		}
	}

	private DataFlowInput<TRequest> CreateInput(TRequest request, IFlowContext flow)
	{
		var current = GetState();
		if (current == STATE_CREATED)
		{
			throw new InvalidOperationException(CouldNotAddItemMessage);
		}

		// Outside running, only Independent mode still accepts items, such as while starting or
		// stopping.
		if (current != STATE_RUNNING && executionMode != ExecutionMode.Independent)
		{
			throw new InvalidOperationException(CouldNotAddItemMessage);
		}

		return InputFactory.CreateInput(request, flow);
	}

	private void SetCompleted()
	{
		completionSource.TrySetResult(null);
	}

	private async Task RunAsync()
	{
		// The synchronous path needs both the Enabled setting and a block that does not use
		// ProcessAsync.
		var synchronous = nodeSettings.Enabled && !IsAsync;
		var current = default(TResource);
		var input = default(DataFlowInput<TRequest>);

		// Waiting on the start signal ensures links exists before any output is offered.
		await FinishedTask.ConfigureAwait(false);

		try
		{
			try
			{
				while (!CancellationToken.IsCancellationRequested)
				{
					try
					{
						if (queue != null)
						{
							input = await queue.WithCancellation(CancellationToken);
						}
						else
						{
							input = await Buffer.TakeAsync(CancellationToken).ConfigureAwait(false);
						}
					}
					catch (OperationCanceledException)
					{
						// Cancellation from Complete or Abort ends taking but not the node: inputs
						// left in the buffer are still processed below.
						break;
					}

					if (synchronous)
					{
						current = ProcessInput(input, current);
					}
					else
					{
						current = await ProcessInputAsync(input, current).ConfigureAwait(false);
					}
				}

				var remaining = Buffer.ToArray();
				await DrainAsync(remaining, current).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				// Faulted lets the Abort below pass TryBeginStop without touching the start count;
				// input still holds the last taken item, which is the one failed here.
				SetState(STATE_RUNNING, STATE_FAULTED);

				if (input.IsValid)
				{
					var inputState = input.Context.State;
					inputState.SetException(e);
					inputState.Complete();
				}

				FailPendingInputs();
				Abort(e);
			}
		}
		finally
		{
			// The last resource is disposed whether the loop ended normally or by error, and a
			// dispose failure is dropped.
			try
			{
				(current as IDisposable)?.Dispose();
			}
			catch (Exception)
			{
			}
		}
	}

	/// <summary>
	/// Tracks per target whether the current output was accepted, so the check in EnsureAccepted
	/// and the later send act on the same answer.
	/// </summary>
	private class LinkedTarget
	{
		public LinkedTarget(ChannelSource<TResponse> target)
		{
			Target = target;
			Accepted = false;
		}

		public ChannelSource<TResponse> Target { get; private set; }

		private bool Accepted { get; set; }

		public bool TryAccept(TResponse output, IFlowContext context)
		{
			Accepted = Target.AcceptsRequest(output, context);
			return Accepted;
		}

		public bool IsTargetCompleted => Target.Completion.IsCompleted;

		public Task SendToTargetAsync(TResponse output, IFlowContext context)
		{
			if (!Accepted)
			{
				return CompletedTasks.Done;
			}

			// Clearing the flag after each send means the next output must pass TryAccept again
			// before it can reach this target.
			Accepted = false;
			return Target.RequestAsync(output, context);
		}

		public void PostToTarget(TResponse output, IFlowContext context)
		{
			if (!Accepted)
			{
				return;
			}

			Accepted = false;
			Target.Request(output, context);
		}
	}
}
