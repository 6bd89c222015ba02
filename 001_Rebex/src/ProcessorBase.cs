using System;
using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// A data flow node that makes its output with a handler: each item with the node state (and
/// the call options, for handlers that take them) gives the output items and the next state.
/// </summary>
internal abstract class ProcessorBase<TIn, TOut, TState> : TransformNode<TIn, TOut, TState>
{
	/// <summary>
	/// Exactly one of handler and syncHandler is set, depending on the constructor used; both
	/// process methods rely on that.
	/// </summary>
	private readonly Func<TIn, TState, CallOptions, Task<OutputMessage<TState, TOut>>> handler;
	private readonly Func<TIn, TState, CallOptions, OutputMessage<TState, TOut>> syncHandler;

	/// <summary>
	/// Without a filter, every item is accepted.
	/// </summary>
	protected ProcessorBase(Func<TIn, TState, Task<OutputMessage<TState, TOut>>> handler, NodeSettings settings, IEnumerable<Hook<TOut>> targets)
		: this(handler, settings, DefaultFilters.FilterDefaults<TIn>.AcceptAll, targets)
	{
	}

	/// <summary>
	/// A handler without options is wrapped so that it ignores the call options.
	/// </summary>
	protected ProcessorBase(Func<TIn, TState, Task<OutputMessage<TState, TOut>>> handler, NodeSettings settings, Func<TIn, CallOptions, bool> filter, IEnumerable<Hook<TOut>> targets)
		: this(WithOptions(handler), settings, filter, targets)
	{
	}

	protected ProcessorBase(Func<TIn, TState, CallOptions, Task<OutputMessage<TState, TOut>>> handler, NodeSettings settings, IEnumerable<Hook<TOut>> targets)
		: this(handler, settings, DefaultFilters.FilterDefaults<TIn>.AcceptAll, targets)
	{
	}

	/// <summary>
	/// The node state starts as default(TState).
	/// </summary>
	protected ProcessorBase(Func<TIn, TState, CallOptions, Task<OutputMessage<TState, TOut>>> handler, NodeSettings settings, Func<TIn, CallOptions, bool> filter, IEnumerable<Hook<TOut>> targets)
		: base(settings, filter, default(TState), targets)
	{
		if (handler == null) throw new ArgumentNullException(nameof(handler));
		this.handler = handler;
	}

	protected ProcessorBase(Func<TIn, TState, CallOptions, OutputMessage<TState, TOut>> handler, NodeSettings settings, Func<TIn, CallOptions, bool> filter, IEnumerable<Hook<TOut>> targets)
		: base(settings, filter, default(TState), targets)
	{
		if (handler == null) throw new ArgumentNullException(nameof(handler));
		syncHandler = handler;
	}

	/// <summary>
	/// A synchronous handler runs on the calling thread, and its result is wrapped in a completed
	/// task.
	/// </summary>
	protected override Task<OutputMessage<TState, TOut>> ProcessAsync(DataFlowInput<TIn> data, TState state)
		=> handler != null
			? handler(data.Input, state, data.Context)
			: Task.FromResult(syncHandler(data.Input, state, data.Context));

	/// <summary>
	/// Uses syncHandler when set; otherwise the async handler's task is turned into a result
	/// through GetResultAfterWait.
	/// </summary>
	protected override OutputMessage<TState, TOut> Process(DataFlowInput<TIn> data, TState state)
		=> syncHandler != null
			? syncHandler(data.Input, state, data.Context)
			: handler(data.Input, state, data.Context).GetResultAfterWait();

	private static Func<TIn, TState, CallOptions, Task<OutputMessage<TState, TOut>>> WithOptions(Func<TIn, TState, Task<OutputMessage<TState, TOut>>> handler)
	{
		// Checked here because the wrapping lambda is never null, so the base constructor's check
		// would not catch it.
		if (handler == null) throw new ArgumentNullException(nameof(handler));
		return (item, state, options) => handler(item, state);
	}
}
