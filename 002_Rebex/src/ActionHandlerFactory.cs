/*
 * Builds synchronous flow blocks: ActionTarget sinks that yield Unit, and TransformHandler blocks
 * whose transform takes an input, a carry value and the flow context. Each method adapts a
 * narrower delegate to that full context-taking shape. Where the caller gives no options or
 * filter, it fills in HandlerOptions.Default or a predicate that accepts every input.
 */
using System;
using JetBrains.Annotations;

internal static class ActionHandlerFactory
{
    [NotNull, Pure]
    public static FlowBlock<TIn, Unit> CreateFromContextAction<TIn>([NotNull] Action<TIn, IFlowContext> action, [NotNull] HandlerOptions options, [NotNull] Func<TIn, IFlowContext, bool> canAcceptInput)
    {
        return new ActionTarget<TIn>(action, options, canAcceptInput);
    }

    [NotNull, Pure]
    public static FlowBlock<TIn, Unit> CreateFromContextActionWithOptions<TIn>([NotNull] Action<TIn, IFlowContext> action, [NotNull] HandlerOptions options)
    {
        // Uses the shared AlwaysTrue delegate, so every input of type TIn is accepted.
        return new ActionTarget<TIn>(action, options, Predicates.AlwaysTrue<TIn>.Predicate);
    }

    [NotNull, Pure]
    public static FlowBlock<TIn, Unit> CreateFromAction<TIn>([NotNull] Action<TIn> action)
    {
        // The context argument is discarded. The accept-all lambda behaves like
        // Predicates.AlwaysTrue, but a new delegate is made on each call.
        Action<TIn, IFlowContext> contextAction = (i, _) => action(i);
        Func<TIn, IFlowContext, bool> acceptAll = (_, __) => true;
        return new ActionTarget<TIn>(contextAction, HandlerOptions.Default, acceptAll);
    }

    [NotNull, Pure]
    public static FlowBlock<TIn, Unit> CreateFromContextActionDefault<TIn>([NotNull] Action<TIn, IFlowContext> action)
    {
        return new ActionTarget<TIn>(action, HandlerOptions.Default, Predicates.AlwaysTrue<TIn>.Predicate);
    }

    [NotNull, Pure]
    public static FlowBlock<TIn, TOut> CreateSyncTransform<TIn, TOut, TCarry>(
        [NotNull] Func<TIn, TCarry, IFlowContext, OutputBatch<TCarry, TOut>> transform,
        [NotNull] Func<TIn, IFlowContext, bool> canAcceptInput,
        [NotNull, ItemNotNull] params ChannelSource<TOut>[] outputs)
    {
        return new TransformHandler<TIn, TOut, TCarry>(transform, HandlerOptions.Default, canAcceptInput, outputs);
    }

    [NotNull, Pure]
    public static FlowBlock<TIn, TOut> CreateSyncResultTransform<TIn, TOut, TCarry>(
        [NotNull] Func<TIn, OutputBatch<TCarry, TOut>> transform,
        [NotNull] Func<TIn, IFlowContext, bool> canAcceptInput,
        [NotNull, ItemNotNull] params ChannelSource<TOut>[] outputs)
    {
        // Both carry and context are dropped, so the carry in the returned OutputBatch is whatever
        // transform chooses to put there.
        Func<TIn, TCarry, IFlowContext, OutputBatch<TCarry, TOut>> contextTransform = (i, _, __) => transform(i);
        return new TransformHandler<TIn, TOut, TCarry>(contextTransform, HandlerOptions.Default, canAcceptInput, outputs);
    }

    [NotNull, Pure]
    public static FlowBlock<TIn, TOut> CreateSyncValueTransform<TIn, TOut, TCarry>(
        [NotNull] Func<TIn, TOut> selector,
        [NotNull] HandlerOptions options,
        [NotNull] Func<TIn, IFlowContext, bool> canAcceptInput,
        [NotNull, ItemNotNull] params ChannelSource<TOut>[] outputs)
    {
        // Unlike the result variant, the incoming carry is passed through unchanged and paired
        // with the single selected value; the context is ignored. For example, input 3 with carry
        // c and selector x => x * 2 gives a single-output batch holding c and 6.
        Func<TIn, TCarry, IFlowContext, OutputBatch<TCarry, TOut>> contextTransform =
            (i, carry, _) => OutputFactory.CreateSingleOutput<TOut, TCarry>(carry, selector(i));
        return new TransformHandler<TIn, TOut, TCarry>(contextTransform, options, canAcceptInput, outputs);
    }
}
