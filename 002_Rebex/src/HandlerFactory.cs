/*
 * Builds asynchronous flow blocks from Task-returning delegates: ActionTarget sinks producing
 * Unit, TransformHandler blocks producing OutputBatch results, a logging sink and lazy proxies.
 * The overloads vary in three ways. The delegate may or may not take IFlowContext. The input
 * filter may take the context ("Filtered") or only the item ("Predicate"). Options may be passed
 * in, or HandlerOptions.Default is used (the "Default" suffix). The Default variants either
 * forward to their option-taking counterparts or construct directly with HandlerOptions.Default,
 * and ToTransformAsync and ToTransformSync lift plain result functions into the carry-taking
 * shape.
 */
using System;
using JetBrains.Annotations;
using System.Threading.Tasks;

internal static class HandlerFactory
{
        /// <summary>
        /// Shared placeholder object used as the carry for every batch made by ToTransformAsync and
        /// ToTransformSync. It holds no data; only its identity matters.
        /// </summary>
        private static readonly object Unit = new object();

        [NotNull, Pure]
        public static FlowBlock<TIn, Unit> CreateFromAsync<TIn>([NotNull] Func<TIn, Task> asyncAction, [NotNull] HandlerOptions options)
        {
            return new ActionTarget<TIn>(asyncAction, options);
        }

        /// <summary>
        /// Note the parameter order: canAcceptInput comes before options here, unlike the other
        /// filtered overloads in this class.
        /// </summary>
        [NotNull, Pure]
        public static FlowBlock<TIn, Unit> CreateFromAsyncFiltered<TIn>([NotNull] Func<TIn, Task> asyncAction, [NotNull] Func<TIn, IFlowContext, bool> canAcceptInput, [NotNull] HandlerOptions options)
        {
            return new ActionTarget<TIn>(asyncAction, options, canAcceptInput);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, Unit> CreateFromAsyncPredicate<TIn>([NotNull] Func<TIn, Task> asyncAction, [NotNull] HandlerOptions options, [NotNull] Func<TIn, bool> canAcceptInput)
        {
            // The filter sees only the item, not the flow context.
            return new ActionTarget<TIn>(asyncAction, options, canAcceptInput);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, Unit> CreateFromContextAsync<TIn>([NotNull] Func<TIn, IFlowContext, Task> asyncAction, [NotNull] HandlerOptions options)
        {
            return new ActionTarget<TIn>(asyncAction, options);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, Unit> CreateFromContextAsyncPredicate<TIn>([NotNull] Func<TIn, IFlowContext, Task> asyncAction, [NotNull] HandlerOptions options, [NotNull] Func<TIn, bool> canAcceptInput)
        {
            return new ActionTarget<TIn>(asyncAction, options, canAcceptInput);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, Unit> CreateFromContextAsyncFiltered<TIn>([NotNull] Func<TIn, IFlowContext, Task> asyncAction, [NotNull] HandlerOptions options, [NotNull] Func<TIn, IFlowContext, bool> canAcceptInput)
        {
            return new ActionTarget<TIn>(asyncAction, options, canAcceptInput);
        }

        /// <summary>
        /// Same construction as CreateFromAsyncFiltered but with options before canAcceptInput.
        /// Which ActionTarget constructor binds is decided only by the argument types.
        /// </summary>
        [NotNull, Pure]
        public static FlowBlock<TIn, Unit> CreateFromAsyncContextFiltered<TIn>([NotNull] Func<TIn, Task> asyncAction, [NotNull] HandlerOptions options, [NotNull] Func<TIn, IFlowContext, bool> canAcceptInput)
        {
            return new ActionTarget<TIn>(asyncAction, options, canAcceptInput);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, Unit> CreateFromAsyncDefault<TIn>([NotNull] Func<TIn, Task> asyncAction)
        {
            // Forwards with HandlerOptions.Default, whose Mode is GuaranteeMode.None, not the
            // GuaranteeMode.Full that new HandlerOptions() sets.
            return CreateFromAsync<TIn>(asyncAction, HandlerOptions.Default);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, Unit> CreateFromAsyncFilteredDefault<TIn>([NotNull] Func<TIn, Task> asyncAction, [NotNull] Func<TIn, IFlowContext, bool> canAcceptInput)
        {
            return CreateFromAsyncFiltered<TIn>(asyncAction, canAcceptInput, HandlerOptions.Default);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, Unit> CreateFromAsyncPredicateDefault<TIn>([NotNull] Func<TIn, Task> asyncAction, [NotNull] Func<TIn, bool> canAcceptInput)
        {
            return CreateFromAsyncPredicate<TIn>(asyncAction, HandlerOptions.Default, canAcceptInput);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, Unit> CreateFromContextAsyncDefault<TIn>([NotNull] Func<TIn, IFlowContext, Task> asyncAction)
        {
            return CreateFromContextAsync<TIn>(asyncAction, HandlerOptions.Default);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, Unit> CreateFromContextAsyncPredicateDefault<TIn>([NotNull] Func<TIn, IFlowContext, Task> asyncAction, [NotNull] Func<TIn, bool> canAcceptInput)
        {
            return CreateFromContextAsyncPredicate<TIn>(asyncAction, HandlerOptions.Default, canAcceptInput);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, Unit> CreateFromContextAsyncFilteredDefault<TIn>([NotNull] Func<TIn, IFlowContext, Task> asyncAction, [NotNull] Func<TIn, IFlowContext, bool> canAcceptInput)
        {
            return CreateFromContextAsyncFiltered<TIn>(asyncAction, HandlerOptions.Default, canAcceptInput);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, TOut> CreateTransform<TIn, TOut, TCarry>(
            [NotNull] Func<TIn, TCarry, Task<OutputBatch<TCarry, TOut>>> transform,
            [NotNull] HandlerOptions options,
            [NotNull, ItemNotNull] params ChannelSource<TOut>[] outputs)
        {
            // No filter is passed, so the TransformHandler constructor chosen here supplies
            // Predicates.AlwaysTrue.
            return new TransformHandler<TIn, TOut, TCarry>(transform, options, outputs);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, TOut> CreateTransformFromResult<TIn, TOut>(
            [NotNull] Func<TIn, Task<TOut>> asyncFunc,
            [NotNull] HandlerOptions options,
            [NotNull, ItemNotNull] params ChannelSource<TOut>[] outputs)
        {
            // TCarry is fixed to object. The incoming carry is ignored, and each output batch gets
            // the shared Unit placeholder as its carry.
            return CreateTransform<TIn, TOut, object>(ToTransformAsync<TIn, TOut>(asyncFunc), options, outputs);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, TOut> CreateTransformFiltered<TIn, TOut, TCarry>(
            [NotNull] Func<TIn, TCarry, Task<OutputBatch<TCarry, TOut>>> transform,
            [NotNull] HandlerOptions options,
            [NotNull] Func<TIn, IFlowContext, bool> canAcceptInput,
            [NotNull, ItemNotNull] params ChannelSource<TOut>[] outputs)
        {
            return new TransformHandler<TIn, TOut, TCarry>(transform, options, canAcceptInput, outputs);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, TOut> CreateTransformPredicate<TIn, TOut, TCarry>(
            [NotNull] Func<TIn, TCarry, Task<OutputBatch<TCarry, TOut>>> transform,
            [NotNull] HandlerOptions options,
            [NotNull] Func<TIn, bool> canAcceptInput,
            [NotNull, ItemNotNull] params ChannelSource<TOut>[] outputs)
        {
            return new TransformHandler<TIn, TOut, TCarry>(transform, options, canAcceptInput, outputs);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, TOut> CreateTransformContext<TIn, TOut, TCarry>(
            [NotNull] Func<TIn, TCarry, IFlowContext, Task<OutputBatch<TCarry, TOut>>> transform,
            [NotNull] HandlerOptions options,
            [NotNull, ItemNotNull] params ChannelSource<TOut>[] outputs)
        {
            return new TransformHandler<TIn, TOut, TCarry>(transform, options, outputs);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, TOut> CreateTransformContextFiltered<TIn, TOut, TCarry>(
            [NotNull] Func<TIn, TCarry, IFlowContext, Task<OutputBatch<TCarry, TOut>>> transform,
            [NotNull] HandlerOptions options,
            [NotNull] Func<TIn, IFlowContext, bool> canAcceptInput,
            [NotNull, ItemNotNull] params ChannelSource<TOut>[] outputs)
        {
            return new TransformHandler<TIn, TOut, TCarry>(transform, options, canAcceptInput, outputs);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, TOut> CreateTransformContextPredicate<TIn, TOut, TCarry>(
            [NotNull] Func<TIn, TCarry, IFlowContext, Task<OutputBatch<TCarry, TOut>>> transform,
            [NotNull] HandlerOptions options,
            [NotNull] Func<TIn, bool> canAcceptInput,
            [NotNull, ItemNotNull] params ChannelSource<TOut>[] outputs)
        {
            return new TransformHandler<TIn, TOut, TCarry>(transform, options, canAcceptInput, outputs);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, TOut> CreateTransformDefault<TIn, TOut, TCarry>(
            [NotNull] Func<TIn, TCarry, Task<OutputBatch<TCarry, TOut>>> transform,
            [NotNull, ItemNotNull] params ChannelSource<TOut>[] outputs)
        {
            // Same as CreateTransform with HandlerOptions.Default; the unfiltered constructor
            // accepts every input.
            return new TransformHandler<TIn, TOut, TCarry>(transform, HandlerOptions.Default, outputs);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, TOut> CreateTransformFromResultDefault<TIn, TOut>(
            [NotNull] Func<TIn, Task<TOut>> asyncFunc,
            [NotNull, ItemNotNull] params ChannelSource<TOut>[] outputs)
        {
            return CreateTransform<TIn, TOut, object>(ToTransformAsync<TIn, TOut>(asyncFunc), HandlerOptions.Default, outputs);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, TOut> CreateTransformFilteredDefault<TIn, TOut, TCarry>(
            [NotNull] Func<TIn, TCarry, Task<OutputBatch<TCarry, TOut>>> transform,
            [NotNull] Func<TIn, IFlowContext, bool> canAcceptInput,
            [NotNull, ItemNotNull] params ChannelSource<TOut>[] outputs)
        {
            return new TransformHandler<TIn, TOut, TCarry>(transform, HandlerOptions.Default, canAcceptInput, outputs);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, TOut> CreateTransformFromResultFiltered<TIn, TOut>(
            [NotNull] Func<TIn, Task<TOut>> asyncFunc,
            [NotNull] Func<TIn, IFlowContext, bool> canAcceptInput,
            [NotNull, ItemNotNull] params ChannelSource<TOut>[] outputs)
        {
            // Routes through CreateTransformFilteredDefault, so the options here are always
            // HandlerOptions.Default.
            return CreateTransformFilteredDefault<TIn, TOut, object>(ToTransformAsync<TIn, TOut>(asyncFunc), canAcceptInput, outputs);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, TOut> CreateTransformPredicateDefault<TIn, TOut, TCarry>(
            [NotNull] Func<TIn, TCarry, Task<OutputBatch<TCarry, TOut>>> transform,
            [NotNull] Func<TIn, bool> canAcceptInput,
            [NotNull, ItemNotNull] params ChannelSource<TOut>[] outputs)
        {
            return new TransformHandler<TIn, TOut, TCarry>(transform, HandlerOptions.Default, canAcceptInput, outputs);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, TOut> CreateTransformFromResultPredicate<TIn, TOut>(
            [NotNull] Func<TIn, Task<TOut>> asyncFunc,
            [NotNull] Func<TIn, bool> canAcceptInput,
            [NotNull, ItemNotNull] params ChannelSource<TOut>[] outputs)
        {
            // Routes through CreateTransformPredicateDefault, so the filter sees only the item and
            // the options are HandlerOptions.Default.
            return CreateTransformPredicateDefault<TIn, TOut, object>(ToTransformAsync<TIn, TOut>(asyncFunc), canAcceptInput, outputs);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, TOut> CreateTransformContextDefault<TIn, TOut, TCarry>(
            [NotNull] Func<TIn, TCarry, IFlowContext, Task<OutputBatch<TCarry, TOut>>> transform,
            [NotNull, ItemNotNull] params ChannelSource<TOut>[] outputs)
        {
            return new TransformHandler<TIn, TOut, TCarry>(transform, HandlerOptions.Default, outputs);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, TOut> CreateTransformContextFilteredDefault<TIn, TOut, TCarry>(
            [NotNull] Func<TIn, TCarry, IFlowContext, Task<OutputBatch<TCarry, TOut>>> transform,
            [NotNull] Func<TIn, IFlowContext, bool> canAcceptInput,
            [NotNull, ItemNotNull] params ChannelSource<TOut>[] outputs)
        {
            return new TransformHandler<TIn, TOut, TCarry>(transform, HandlerOptions.Default, canAcceptInput, outputs);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, TOut> CreateTransformContextPredicateDefault<TIn, TOut, TCarry>(
            [NotNull] Func<TIn, TCarry, IFlowContext, Task<OutputBatch<TCarry, TOut>>> transform,
            [NotNull] Func<TIn, bool> canAcceptInput,
            [NotNull, ItemNotNull] params ChannelSource<TOut>[] outputs)
        {
            return new TransformHandler<TIn, TOut, TCarry>(transform, HandlerOptions.Default, canAcceptInput, outputs);
        }

        /// <summary>
        /// Sink that writes each message as a Debug entry under the "TLS" category.
        /// </summary>
        [NotNull, Pure]
        public static FlowBlock<object, Unit> CreateFromLogger([NotNull] ILogWriter2 logger)
        {
            // The delegate does its work synchronously and returns an already completed task, so
            // there is nothing to await.
            return CreateFromAsyncDefault<object>(message =>
            {
                try
                {
                    // message.ToString() runs inside the try. A null message therefore raises
                    // NullReferenceException here and is logged at Error level instead of
                    // escaping.
                    logger.Write(Rebex.LogLevel.Debug, "TLS", message.ToString());
                }
                catch (Exception ex)
                {
                    // Only the Debug write is guarded. An exception thrown by this Error write
                    // propagates out of the delegate.
                    logger.Write(Rebex.LogLevel.Error, "TLS", ex.ToString());
                }
                return CompletedTasks.Completed;
            });
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, TOut> CreateLazy<TIn, TOut>([NotNull] Lazy<FlowBlock<TIn, TOut>> lazyProvider)
        {
            return new LazyNodeProxy<TIn, TOut>(lazyProvider);
        }

        [NotNull, Pure]
        public static FlowBlock<TIn, TOut> CreateDeferred<TIn, TOut>([NotNull] Func<FlowBlock<TIn, TOut>> creatorFunc)
        {
            // Fails at construction time rather than when the proxy first needs the block.
            if (creatorFunc == null) throw new ArgumentNullException("creatorFunc");
            // The Lazy uses the default thread-safety mode. creatorFunc therefore runs at most
            // once even under concurrent first access, and an exception it throws is cached and
            // rethrown on later accesses.
            return new LazyNodeProxy<TIn, TOut>(new Lazy<FlowBlock<TIn, TOut>>(creatorFunc));
        }

        internal static Func<TIn, object, Task<OutputBatch<object, TOut>>> ToTransformAsync<TIn, TOut>(Func<TIn, Task<TOut>> asyncFunc)
        {
            // The carry parameter is discarded. ConfigureAwait(false) lets the continuation resume
            // on any thread instead of the captured context.
            return async (inp, _) =>
            {
                TOut result = await asyncFunc(inp).ConfigureAwait(false);
                return OutputFactory.CreateSingleOutput<TOut, object>(Unit, result);
            };
        }

        internal static Func<TIn, object, OutputBatch<object, TOut>> ToTransformSync<TIn, TOut>(Func<TIn, TOut> syncFunc)
        {
            // Synchronous counterpart of ToTransformAsync: it uses the same Unit carry and returns
            // the batch directly, without a Task.
            return (inp, _) =>
            {
                TOut result = syncFunc(inp);
                return OutputFactory.CreateSingleOutput<TOut, object>(Unit, result);
            };
        }
}
