/*
 * Flow block that turns each input plus a carry value into an OutputBatch by calling a
 * caller-supplied transform, which is either Task-returning or synchronous. Each instance sets
 * only one of the two delegate fields, chosen by the constructor used, and _isAsync records which
 * one. IsAsync exposes that flag to DataflowBlockBase. ProcessAsync works only on async instances
 * and Process only on sync ones, because the other delegate is null. The filter, options and
 * output channels go straight to the base class.
 */
using System;
using System.Threading.Tasks;

internal class TransformHandler<TIn, TOut, TCarry> : DataflowBlockBase<TIn, TOut, TCarry>
{
    private readonly Func<TIn, TCarry, IFlowContext, Task<OutputBatch<TCarry, TOut>>> _asyncTransform;
    private readonly Func<TIn, TCarry, IFlowContext, OutputBatch<TCarry, TOut>> _syncTransform;
    private readonly bool _isAsync;

    public TransformHandler(
        Func<TIn, TCarry, IFlowContext, Task<OutputBatch<TCarry, TOut>>> transformFunc,
        HandlerOptions options,
        params ChannelSource<TOut>[] outputs)
        : this(transformFunc, options, Predicates.AlwaysTrue<TIn>.Predicate, outputs)
    {
    }

    public TransformHandler(
        Func<TIn, TCarry, IFlowContext, Task<OutputBatch<TCarry, TOut>>> transformFunc,
        HandlerOptions options,
        Func<TIn, IFlowContext, bool> canAcceptInput,
        params ChannelSource<TOut>[] outputs)
        : base(canAcceptInput, options, outputs)
    {
        // These checks run after the base constructor has already received canAcceptInput.
        if (transformFunc == null) throw new ArgumentNullException("transformFunc");
        if (canAcceptInput == null) throw new ArgumentNullException("canAcceptInput");

        _asyncTransform = transformFunc;
        _isAsync = true;
    }

    public TransformHandler(
        Func<TIn, TCarry, IFlowContext, OutputBatch<TCarry, TOut>> transformFunc,
        HandlerOptions options,
        Func<TIn, IFlowContext, bool> canAcceptInput,
        params ChannelSource<TOut>[] outputs)
        : base(canAcceptInput, options, outputs)
    {
        if (transformFunc == null) throw new ArgumentNullException("transformFunc");
        if (canAcceptInput == null) throw new ArgumentNullException("canAcceptInput");

        _syncTransform = transformFunc;
        _isAsync = false;
    }

    protected override bool IsAsync => _isAsync;

    protected override async Task<OutputBatch<TCarry, TOut>> ProcessAsync(DataFlowInput<TIn> input, TCarry carry)
    {
        // Unpacks the input value and its context from DataFlowInput and forwards them with the
        // carry.
        return await _asyncTransform(input.Input, carry, input.Context).ConfigureAwait(false);
    }

    protected override OutputBatch<TCarry, TOut> Process(DataFlowInput<TIn> input, TCarry carry)
    {
        return _syncTransform(input.Input, carry, input.Context);
    }
}
