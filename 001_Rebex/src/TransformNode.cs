using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

/// <summary>
/// The node the data flow is built of. Items that pass the filter are queued; the node takes them
/// one by one (ordered) or as they come, makes its output of each with ProcessAsync (Process is the
/// synchronous form each node also gives) and the node state that the previous item left and,
/// unless it is a sink, offers every output item to the linked nodes, each of which takes it when
/// its own filter does. An item's call options count the nodes that
/// hold it: one more for every further node that takes an output, one less when no node takes any.
/// When the input ends (CompleteNode, OnCompleted) the queued items are still processed, then the
/// node completes and tells its targets; a failure of the node faults it and its targets.
/// </summary>
internal abstract class TransformNode<TIn, TOut, TState> : NodeBase2, DataFlowBlock<TIn, TOut>, Hook<TIn>, IDataFlowNode
{
	private readonly object sync = new object();
	private readonly List<Hook<TOut>> targets = new List<Hook<TOut>>();
	private readonly Channel<DataFlowInput<TIn>> queue = Channel.CreateUnbounded<DataFlowInput<TIn>>(new UnboundedChannelOptions { SingleReader = true });
	private readonly ResultSource<object> completion = new ResultSource<object>();
	private readonly Func<TIn, CallOptions, bool> filter;
	private readonly NodeSettings settings;
	private readonly int id;
	private Task worker;
	private bool inputClosed;
	private TState state;

	protected TransformNode(NodeSettings settings, Func<TIn, CallOptions, bool> filter, TState initialState, IEnumerable<Hook<TOut>> targets)
	{
		if (settings == null) throw new ArgumentNullException(nameof(settings));
		if (filter == null) throw new ArgumentNullException(nameof(filter));
		if (targets == null) throw new ArgumentNullException(nameof(targets));

		this.settings = settings;
		this.filter = filter;
		state = initialState;
		this.targets.AddRange(targets);
		id = NextNodeId();
		Name = string.Format(CultureInfo.InvariantCulture, NodeIdFormat, id);
	}

	protected TransformNode(NodeSettings settings, Func<TIn, CallOptions, bool> filter)
		: this(settings, filter, default(TState), Enumerable.Empty<Hook<TOut>>())
	{
	}

	protected abstract Task<OutputMessage<TState, TOut>> ProcessAsync(DataFlowInput<TIn> data, TState state);

	protected abstract OutputMessage<TState, TOut> Process(DataFlowInput<TIn> data, TState state);

	/// <summary>A sink consumes its items; nothing is passed on.</summary>
	protected virtual bool IsSink => false;

	protected virtual bool IsOrdered => settings.IsOrdered;

	public string Name { get; set; }

	public IEnumerable<IDataFlowNode> Targets
	{
		get
		{
			lock (sync)
				return targets.ToArray();
		}
	}

	public Task InnerCompletion => completion.Task;

	public Task Completion => completion.Task;

	public void LinkTo(Hook<TOut> target)
	{
		if (target == null) throw new ArgumentNullException(nameof(target));
		lock (sync)
			targets.Add(target);
	}

	public bool Offer(TIn item, CallOptions options)
	{
		if (options == null) throw new ArgumentNullException(nameof(options));
		return !completion.Task.IsCompleted && filter(item, options);
	}

	public void Post(TIn item, CallOptions options)
	{
		DataFlowInput<TIn> input = InputFactory.CreateInput(item, options);
		lock (sync)
		{
			if (inputClosed || !queue.Writer.TryWrite(input))
				throw new DataFlowException(CouldNotAddMessage);
			if (worker == null)
				worker = Task.Run(RunAsync);
		}
	}

	public Task SendAsync(TIn item, CallOptions options)
	{
		try
		{
			Post(item, options);
			return CompletedTasks.Completed;
		}
		catch (Exception e)
		{
			return Task.FromException(e);
		}
	}

	public void CompleteNode()
	{
		lock (sync)
		{
			if (inputClosed) return;
			inputClosed = true;
			queue.Writer.TryComplete();
			if (worker == null)
				worker = Task.Run(RunAsync);
		}
	}

	public void OnCompleted() => CompleteNode();

	public void OnFaulted(Exception exception)
	{
		if (exception == null) throw new ArgumentNullException(nameof(exception));
		lock (sync)
		{
			inputClosed = true;
			queue.Writer.TryComplete();
		}
		if (!completion.TrySetException(exception)) return;
		foreach (Hook<TOut> target in Targets.Cast<Hook<TOut>>())
			FailTarget(target, exception);
	}

	public override string ToString() => Name;

	private async Task RunAsync()
	{
		var running = new List<Task>();
		try
		{
			while (await queue.Reader.WaitToReadAsync().ConfigureAwait(false))
			{
				while (queue.Reader.TryRead(out DataFlowInput<TIn> input))
				{
					if (completion.Task.IsCompleted) return;
					if (IsOrdered)
					{
						await HandleAsync(input).ConfigureAwait(false);
					}
					else
					{
						running.RemoveAll(t => t.IsCompleted);
						running.Add(HandleUnorderedAsync(input));
					}
				}
			}
			await Task.WhenAll(running).ConfigureAwait(false);
		}
		catch (Exception e)
		{
			OnFaulted(e);
			return;
		}

		if (!completion.TrySetResult(null)) return;
		foreach (Hook<TOut> target in Targets.Cast<Hook<TOut>>())
			FuncUtilsGuard(target.OnCompleted);
	}

	/// <summary>An unordered item that fails faults the node at once, not only when the input ends.</summary>
	private async Task HandleUnorderedAsync(DataFlowInput<TIn> input)
	{
		try
		{
			await HandleAsync(input).ConfigureAwait(false);
		}
		catch (Exception e)
		{
			OnFaulted(e);
		}
	}

	private async Task HandleAsync(DataFlowInput<TIn> input)
	{
		OutputMessage<TState, TOut> output = await ProcessAsync(input, state).ConfigureAwait(false);
		state = output.Source;
		if (IsSink) return;

		IEnumerable<TOut> items = output.HasValue ? new[] { output.SingleValue } : output.Items;
		// With history on, the context records what this node made of the item.
		if (input.Context.DataFlowHistoryEnabled)
			input.Context.AcceptWith(this, output.HasValue ? (object)output.SingleValue : items);
		int deliveries = 0;
		foreach (TOut item in items)
		{
			foreach (Hook<TOut> target in Targets.Cast<Hook<TOut>>())
			{
				if (!target.Offer(item, input.Context)) continue;
				// The item's own reference goes to the first node that takes an output; every
				// further one holds a reference of its own.
				if (deliveries++ > 0)
					input.Context.GetRank();
				await target.SendAsync(item, input.Context).ConfigureAwait(false);
			}
		}
		if (deliveries == 0)
			input.Context.GetDepth();
	}

	private static void FailTarget(Hook<TOut> target, Exception exception) => FuncUtilsGuard(() => target.OnFaulted(exception));

	private static void FuncUtilsGuard(Action action) => Rebex.Utils.Functional.FuncUtils.WithExceptionGuard(action);
}
