/*
 * Builds FlowBlock stages that take and yield TlsResult values from handlers of many shapes. Apart
 * from CreateSession and CreateStateMachine, every method ends in a PartialProcessor constructor.
 * Stateless handlers (FromAsync, Value and Map names) are first adapted through
 * HandlerFactory.ToTransformAsync or ToTransformSync, with TState fixed to object. Names mark the
 * handler shape: Envelope handlers receive the whole TlsResult<TIn>, Context ones an extra
 * IFlowContext, Wrapped ones return TlsResult<TOut>, Sync and Map ones return without a Task,
 * Filtered ones add a predicate over the input result and context, and WithPolicy ones pass
 * HandlerOptions.
 */
using System;
using System.Threading.Tasks;

/// <summary>
/// Each method is a single-expression factory with no shared state, so the handler's delegate type
/// decides which PartialProcessor constructor overload C# picks.
/// </summary>
internal static class PipelineFactory
{
    /// <summary>
    /// Base form: the handler gets the input result and a TState and returns an OutputBatch pairing
    /// a TState with TlsResult&lt;TOut&gt; outputs; no filter or options are given.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateFlow<TIn, TOut, TState>(
        Func<TlsResult<TIn>, TState, Task<OutputBatch<TState, TlsResult<TOut>>>> handler)
        => new PartialProcessor<TIn, TOut, TState>(handler);

    /// <summary>
    /// Adapts the stateless async handler with ToTransformAsync and delegates to CreateFlow with
    /// object as the state type.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateFlowFromAsync<TIn, TOut>(
        Func<TlsResult<TIn>, Task<TlsResult<TOut>>> handler,
        params ChannelSource<TlsResult<TOut>>[] sources)
        => CreateFlow<TIn, TOut, object>(HandlerFactory.ToTransformAsync(handler));

    /// <summary>
    /// The handler also receives the IFlowContext, and the filter goes to PartialProcessor
    /// alongside it.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateFlowWithContextFilter<TIn, TOut, TState>(
        Func<TlsResult<TIn>, TState, IFlowContext, Task<OutputBatch<TState, TlsResult<TOut>>>> handler, Func<TlsResult<TIn>, IFlowContext, bool> filter)
        => new PartialProcessor<TIn, TOut, TState>(handler, filter);

    /// <summary>
    /// CreateFlow's handler shape plus a filter over the input result and context.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateFlowWithFilter<TIn, TOut, TState>(
        Func<TlsResult<TIn>, TState, Task<OutputBatch<TState, TlsResult<TOut>>>> handler, Func<TlsResult<TIn>, IFlowContext, bool> filter)
        => new PartialProcessor<TIn, TOut, TState>(handler, filter);

    /// <summary>
    /// Adapted stateless handler routed through CreateFlowWithFilter.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateFilteredFlowFromAsync<TIn, TOut>(
        Func<TlsResult<TIn>, Task<TlsResult<TOut>>> handler, Func<TlsResult<TIn>, IFlowContext, bool> filter)
        => CreateFlowWithFilter<TIn, TOut, object>(HandlerFactory.ToTransformAsync(handler), filter);

    /// <summary>
    /// Context-aware counterpart of CreateFlow, without a filter.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateContextFlow<TIn, TOut, TState>(
        Func<TlsResult<TIn>, TState, IFlowContext, Task<OutputBatch<TState, TlsResult<TOut>>>> handler,
        params ChannelSource<TlsResult<TOut>>[] sources)
        => new PartialProcessor<TIn, TOut, TState>(handler);

    /// <summary>
    /// The handler works on bare TIn and TOut, while the filter still sees the whole
    /// TlsResult&lt;TIn&gt; and the context.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateFilteredStepFlow<TIn, TOut, TState>(
        Func<TIn, TState, Task<OutputBatch<TState, TOut>>> handler,
        Func<TlsResult<TIn>, IFlowContext, bool> filter,
        params ChannelSource<TlsResult<TOut>>[] sources)
        => new PartialProcessor<TIn, TOut, TState>(handler, filter);

    /// <summary>
    /// Adapts the stateless handler and delegates to CreateFilteredStepFlow, supplying an empty
    /// array for its params sources argument.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateFilteredValueFlow<TIn, TOut>(
        Func<TIn, Task<TOut>> handler,
        Func<TlsResult<TIn>, IFlowContext, bool> filter)
        => CreateFilteredStepFlow<TIn, TOut, object>(
            HandlerFactory.ToTransformAsync(handler), filter, Array.Empty<ChannelSource<TlsResult<TOut>>>());

    /// <summary>
    /// Unfiltered step form on bare values.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateStepFlow<TIn, TOut, TState>(
        Func<TIn, TState, Task<OutputBatch<TState, TOut>>> handler)
        => new PartialProcessor<TIn, TOut, TState>(handler);

    /// <summary>
    /// Step form with caller-supplied options, such as FlowPolicies.ReadPolicy or WritePolicy.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateStepFlowWithPolicy<TIn, TOut, TState>(
        Func<TIn, TState, Task<OutputBatch<TState, TOut>>> handler, HandlerOptions options)
        => new PartialProcessor<TIn, TOut, TState>(handler, options);

    /// <summary>
    /// Adapted stateless handler routed to CreateStepFlow.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateValueFlow<TIn, TOut>(
        Func<TIn, Task<TOut>> handler)
        => CreateStepFlow<TIn, TOut, object>(HandlerFactory.ToTransformAsync(handler));

    /// <summary>
    /// Adapted stateless handler routed to CreateStepFlowWithPolicy, which hands the options on to
    /// PartialProcessor.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateValueFlowWithPolicy<TIn, TOut>(
        Func<TIn, Task<TOut>> handler, HandlerOptions options)
        => CreateStepFlowWithPolicy<TIn, TOut, object>(HandlerFactory.ToTransformAsync(handler), options);

    /// <summary>
    /// Step handler that also receives the IFlowContext; its outputs are bare TOut.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateContextStepFlow<TIn, TOut, TState>(
        Func<TIn, TState, IFlowContext, Task<OutputBatch<TState, TOut>>> handler)
        => new PartialProcessor<TIn, TOut, TState>(handler);

    /// <summary>
    /// Bare TIn input but TlsResult&lt;TOut&gt; outputs, so the handler itself can emit error
    /// results.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateContextWrappedFlow<TIn, TOut, TState>(
        Func<TIn, TState, IFlowContext, Task<OutputBatch<TState, TlsResult<TOut>>>> handler)
        => new PartialProcessor<TIn, TOut, TState>(handler);

    /// <summary>
    /// Same handler shape as CreateContextFlow, without the sources parameter.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateContextEnvelopeFlow<TIn, TOut, TState>(
        Func<TlsResult<TIn>, TState, IFlowContext, Task<OutputBatch<TState, TlsResult<TOut>>>> handler)
        => new PartialProcessor<TIn, TOut, TState>(handler);

    /// <summary>
    /// Filtered version of CreateContextStepFlow.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateFilteredContextStepFlow<TIn, TOut, TState>(
        Func<TIn, TState, IFlowContext, Task<OutputBatch<TState, TOut>>> handler,
        Func<TlsResult<TIn>, IFlowContext, bool> filter)
        => new PartialProcessor<TIn, TOut, TState>(handler, filter);

    /// <summary>
    /// The handler receives the whole TlsResult&lt;TIn&gt; and emits bare TOut values.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateEnvelopeStepFlow<TIn, TOut, TState>(
        Func<TlsResult<TIn>, TState, Task<OutputBatch<TState, TOut>>> handler)
        => new PartialProcessor<TIn, TOut, TState>(handler);

    /// <summary>
    /// Envelope step form with HandlerOptions.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateEnvelopeStepFlowWithPolicy<TIn, TOut, TState>(
        Func<TlsResult<TIn>, TState, Task<OutputBatch<TState, TOut>>> handler, HandlerOptions options)
        => new PartialProcessor<TIn, TOut, TState>(handler, options);

    /// <summary>
    /// Adapted stateless envelope handler routed to CreateEnvelopeStepFlow.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateEnvelopeValueFlow<TIn, TOut>(
        Func<TlsResult<TIn>, Task<TOut>> handler)
        => CreateEnvelopeStepFlow<TIn, TOut, object>(HandlerFactory.ToTransformAsync(handler));

    /// <summary>
    /// Filtered version of CreateEnvelopeStepFlow.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateFilteredEnvelopeStepFlow<TIn, TOut, TState>(
        Func<TlsResult<TIn>, TState, Task<OutputBatch<TState, TOut>>> handler,
        Func<TlsResult<TIn>, IFlowContext, bool> filter)
        => new PartialProcessor<TIn, TOut, TState>(handler, filter);

    /// <summary>
    /// Adapted stateless envelope handler routed to CreateFilteredEnvelopeStepFlow.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateFilteredEnvelopeValueFlow<TIn, TOut>(
        Func<TlsResult<TIn>, Task<TOut>> handler, Func<TlsResult<TIn>, IFlowContext, bool> filter)
        => CreateFilteredEnvelopeStepFlow<TIn, TOut, object>(HandlerFactory.ToTransformAsync(handler), filter);

    /// <summary>
    /// Envelope handler with context, emitting bare TOut.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateEnvelopeContextFlow<TIn, TOut, TState>(
        Func<TlsResult<TIn>, TState, IFlowContext, Task<OutputBatch<TState, TOut>>> handler)
        => new PartialProcessor<TIn, TOut, TState>(handler);

    /// <summary>
    /// Passes an explicit empty sources array as a third constructor argument.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateFilteredEnvelopeContextFlow<TIn, TOut, TState>(
        Func<TlsResult<TIn>, TState, IFlowContext, Task<OutputBatch<TState, TOut>>> handler,
        Func<TlsResult<TIn>, IFlowContext, bool> filter)
        => new PartialProcessor<TIn, TOut, TState>(handler, filter, Array.Empty<ChannelSource<TlsResult<TOut>>>());

    /// <summary>
    /// Filtered version of CreateContextWrappedFlow.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateFilteredContextWrappedFlow<TIn, TOut, TState>(
        Func<TIn, TState, IFlowContext, Task<OutputBatch<TState, TlsResult<TOut>>>> handler,
        Func<TlsResult<TIn>, IFlowContext, bool> filter)
        => new PartialProcessor<TIn, TOut, TState>(handler, filter);

    /// <summary>
    /// Bare input and result outputs, with no context or filter.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateWrappedStepFlow<TIn, TOut, TState>(
        Func<TIn, TState, Task<OutputBatch<TState, TlsResult<TOut>>>> handler)
        => new PartialProcessor<TIn, TOut, TState>(handler);

    /// <summary>
    /// Stateless handler returning TlsResult&lt;TOut&gt;, adapted and routed to
    /// CreateWrappedStepFlow.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateWrappedValueFlow<TIn, TOut>(
        Func<TIn, Task<TlsResult<TOut>>> handler)
        => CreateWrappedStepFlow<TIn, TOut, object>(HandlerFactory.ToTransformAsync(handler));

    /// <summary>
    /// Filtered version of CreateWrappedStepFlow.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateFilteredWrappedStepFlow<TIn, TOut, TState>(
        Func<TIn, TState, Task<OutputBatch<TState, TlsResult<TOut>>>> handler,
        Func<TlsResult<TIn>, IFlowContext, bool> filter)
        => new PartialProcessor<TIn, TOut, TState>(handler, filter);

    /// <summary>
    /// Synchronous handler that returns the OutputBatch directly rather than a Task.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateFilteredSyncContextFlow<TIn, TOut, TState>(
        Func<TIn, TState, IFlowContext, OutputBatch<TState, TlsResult<TOut>>> handler,
        Func<TlsResult<TIn>, IFlowContext, bool> filter)
        => new PartialProcessor<TIn, TOut, TState>(handler, filter);

    /// <summary>
    /// Synchronous envelope handler with context and filter.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateFilteredSyncEnvelopeFlow<TIn, TOut, TState>(
        Func<TlsResult<TIn>, TState, IFlowContext, OutputBatch<TState, TlsResult<TOut>>> handler,
        Func<TlsResult<TIn>, IFlowContext, bool> filter)
        => new PartialProcessor<TIn, TOut, TState>(handler, filter);

    /// <summary>
    /// Synchronous step handler without context, filtered.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateFilteredSyncStepFlow<TIn, TOut, TState>(
        Func<TIn, TState, OutputBatch<TState, TlsResult<TOut>>> handler,
        Func<TlsResult<TIn>, IFlowContext, bool> filter)
        => new PartialProcessor<TIn, TOut, TState>(handler, filter);

    /// <summary>
    /// Unfiltered sync form that fills the filter position with
    /// Predicates.AlwaysTrue&lt;TlsResult&lt;TIn&gt;&gt;.Predicate.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateSyncStepFlow<TIn, TOut, TState>(
        Func<TIn, TState, OutputBatch<TState, TlsResult<TOut>>> handler)
        => new PartialProcessor<TIn, TOut, TState>(handler, Predicates.AlwaysTrue<TlsResult<TIn>>.Predicate);

    /// <summary>
    /// Same pattern as CreateSyncStepFlow, for a context-aware handler.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateSyncContextFlow<TIn, TOut, TState>(
        Func<TIn, TState, IFlowContext, OutputBatch<TState, TlsResult<TOut>>> handler)
        => new PartialProcessor<TIn, TOut, TState>(handler, Predicates.AlwaysTrue<TlsResult<TIn>>.Predicate);

    /// <summary>
    /// Sync map over whole results, adapted by ToTransformSync and built directly with object as
    /// the state type.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateFilteredEnvelopeMapFlow<TIn, TOut>(
        Func<TlsResult<TIn>, TlsResult<TOut>> handler,
        Func<TlsResult<TIn>, IFlowContext, bool> filter)
        => new PartialProcessor<TIn, TOut, object>(HandlerFactory.ToTransformSync(handler), filter);

    /// <summary>
    /// As CreateFilteredEnvelopeMapFlow, with HandlerOptions passed after the filter.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateFilteredEnvelopeMapFlowWithPolicy<TIn, TOut>(
        Func<TlsResult<TIn>, TlsResult<TOut>> handler,
        Func<TlsResult<TIn>, IFlowContext, bool> filter,
        HandlerOptions options)
        => new PartialProcessor<TIn, TOut, object>(HandlerFactory.ToTransformSync(handler), filter, options);

    /// <summary>
    /// Sync map from bare TIn to a result.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateFilteredMapFlow<TIn, TOut>(
        Func<TIn, TlsResult<TOut>> handler,
        Func<TlsResult<TIn>, IFlowContext, bool> filter)
        => new PartialProcessor<TIn, TOut, object>(HandlerFactory.ToTransformSync(handler), filter);

    /// <summary>
    /// Policy form of CreateFilteredMapFlow.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateFilteredMapFlowWithPolicy<TIn, TOut>(
        Func<TIn, TlsResult<TOut>> handler,
        Func<TlsResult<TIn>, IFlowContext, bool> filter,
        HandlerOptions options)
        => new PartialProcessor<TIn, TOut, object>(HandlerFactory.ToTransformSync(handler), filter, options);

    /// <summary>
    /// Unfiltered map that fills the filter slot with Predicates.AlwaysTrue.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateMapFlow<TIn, TOut>(
        Func<TIn, TlsResult<TOut>> handler)
        => new PartialProcessor<TIn, TOut, object>(HandlerFactory.ToTransformSync(handler), Predicates.AlwaysTrue<TlsResult<TIn>>.Predicate);

    /// <summary>
    /// The filter slot again takes Predicates.AlwaysTrue, so the options stay in the third
    /// position.
    /// </summary>
    public static FlowBlock<TlsResult<TIn>, TlsResult<TOut>> CreateMapFlowWithPolicy<TIn, TOut>(
        Func<TIn, TlsResult<TOut>> handler,
        HandlerOptions options)
        => new PartialProcessor<TIn, TOut, object>(HandlerFactory.ToTransformSync(handler), Predicates.AlwaysTrue<TlsResult<TIn>>.Predicate, options);

    /// <summary>
    /// Forwards to the DataflowHandshakeController constructor in the same argument order.
    /// </summary>
    public static DataflowHandshakeController CreateSession(
        ChannelNode node,
        ChannelSource<TlsResult<HandshakeMessage2>> source,
        ReadPhase phase,
        IConnectionSettings settings)
        => new DataflowHandshakeController(node, source, phase, settings);

    /// <summary>
    /// Forwards the channel to the TlsDataFlowChannel constructor.
    /// </summary>
    public static TlsDataFlowChannel CreateStateMachine(
        PipelineChannel channel)
        => new TlsDataFlowChannel(channel);
}
