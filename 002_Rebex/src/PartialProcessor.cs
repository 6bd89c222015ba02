/*
 * Wraps a TransformHandler step whose inputs and outputs are TlsResult values, so that errors
 * travel through the dataflow as alerts instead of exceptions. An input that already carries an
 * error skips the transformer and is passed on as one alert output. Before any transform runs, the
 * shared AsyncState2 is checked. If its completion task has finished, or its token is cancelled,
 * the call throws. Otherwise the base handler runs, and any exception it raises is logged,
 * reported to the async state and returned as a single alert output with the state unchanged.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

internal class PartialProcessor<TIn, TOut, TState> : TransformHandler<TlsResult<TIn>, TlsResult<TOut>, TState>
{
    /// <summary>
    /// Filled with the handler Name when a request reaches this step after the flow's completion
    /// task has finished.
    /// </summary>
    public const string PartialRequestMessage = "Request processed only partially by dataflow ({0}).";
    /// <summary>
    /// The first placeholder takes the async state and the second takes the exception.
    /// </summary>
    public const string ProcessingErrorMessage = "An error occurred during processing request: {0}\n{1}";

    /// <summary>
    /// Every constructor passes FlowPolicies.ReadPolicy and no channel sources to the base. They
    /// differ only in the transformer's shape (with or without IFlowContext, async or sync) and in
    /// whether a filter is given.
    /// </summary>
    public PartialProcessor(Func<TlsResult<TIn>, TState, Task<OutputBatch<TState, TlsResult<TOut>>>> transformer)
        : base(transformer, FlowPolicies.ReadPolicy, Array.Empty<ChannelSource<TlsResult<TOut>>>())
    {
    }

    public PartialProcessor(Func<TlsResult<TIn>, TState, Task<OutputBatch<TState, TlsResult<TOut>>>> transformer, Func<TlsResult<TIn>, IFlowContext, bool> filter)
        : base(transformer, FlowPolicies.ReadPolicy, filter, Array.Empty<ChannelSource<TlsResult<TOut>>>())
    {
    }

    public PartialProcessor(Func<TlsResult<TIn>, TState, IFlowContext, Task<OutputBatch<TState, TlsResult<TOut>>>> transformer, Func<TlsResult<TIn>, IFlowContext, bool> filter)
        : base(transformer, FlowPolicies.ReadPolicy, filter, Array.Empty<ChannelSource<TlsResult<TOut>>>())
    {
    }

    public PartialProcessor(Func<TlsResult<TIn>, TState, IFlowContext, Task<OutputBatch<TState, TlsResult<TOut>>>> transformer)
        : base(transformer, FlowPolicies.ReadPolicy, Array.Empty<ChannelSource<TlsResult<TOut>>>())
    {
    }

    public PartialProcessor(Func<TlsResult<TIn>, TState, IFlowContext, OutputBatch<TState, TlsResult<TOut>>> transformer, Func<TlsResult<TIn>, IFlowContext, bool> filter)
        : base(transformer, FlowPolicies.ReadPolicy, filter, Array.Empty<ChannelSource<TlsResult<TOut>>>())
    {
    }

    protected override async Task<OutputBatch<TState, TlsResult<TOut>>> ProcessAsync(DataFlowInput<TlsResult<TIn>> input, TState state)
    {
        AsyncState2 asyncState = input.Context.AsyncState;
        ILogWriter2 logger = input.Context.Logger;
        TlsResult<TIn> value = input.Input;
        // An error arriving from upstream is forwarded as-is, and the transformer is not called
        // for it.
        if (value.IsError)
            return CreateErrorOutput(value.Error, state);

        // This check sits outside the try, so its exceptions reach the caller rather than being
        // turned into an alert output.
        ThrowIfIncomplete(asyncState);

        OutputBatch<TState, TlsResult<TOut>> result;
        try
        {
            result = await ProcessBaseAsync(input, state).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // Any failure of the base transform becomes exactly one output holding the alert, and
            // the state is handed back as received.
            result = OutputFactory.CreateSingleOutput<TlsResult<TOut>, TState>(state, ToErrorResult(error, asyncState, logger));
        }
        return result;
    }

    protected override OutputBatch<TState, TlsResult<TOut>> Process(DataFlowInput<TlsResult<TIn>> input, TState state)
    {
        AsyncState2 asyncState = input.Context.AsyncState;
        ILogWriter2 logger = input.Context.Logger;
        TlsResult<TIn> value = input.Input;
        if (value.IsError)
            return CreateErrorOutput(value.Error, state);

        // The synchronous path keeps the same order as ProcessAsync: forward input errors, check
        // completion and cancellation, then run the base transform under a catch.
        ThrowIfIncomplete(asyncState);

        OutputBatch<TState, TlsResult<TOut>> result;
        try
        {
            result = base.Process(input, state);
        }
        catch (Exception error)
        {
            result = OutputFactory.CreateSingleOutput<TlsResult<TOut>, TState>(state, ToErrorResult(error, asyncState, logger));
        }
        return result;
    }

    /// <summary>
    /// Each branch logs the error and then reports it to the async state before returning. A
    /// TlsProtocolException keeps its own alert value. A PacketEndException, which signals input
    /// that ended early, becomes a decode-error alert. Any other exception goes through the
    /// explicit Exception-to-TlsAlert conversion.
    /// </summary>
    private static TlsResult<TOut> ToErrorResult(Exception error, AsyncState2 asyncState, ILogWriter2 logger)
    {
        if (error is TlsProtocolException protocolError)
        {
            LogError(logger, error, asyncState);
            TlsAlert alert = new TlsAlert(protocolError.Alert, protocolError, false);
            asyncState.ReportError(protocolError);
            return (TlsResult<TOut>)alert;
        }

        if (error is PacketEndException packetEnd)
        {
            LogError(logger, packetEnd, asyncState);
            TlsAlert decodeAlert = (TlsAlert)new TlsDecodeErrorException(packetEnd.Message, packetEnd);
            asyncState.ReportError(packetEnd);
            return (TlsResult<TOut>)decodeAlert;
        }

        LogError(logger, error, asyncState);
        TlsAlert otherAlert = (TlsAlert)error;
        asyncState.ReportError(error);
        return (TlsResult<TOut>)otherAlert;
    }

    private void ThrowIfIncomplete(AsyncState2 asyncState)
    {
        // The completion task's exception, which is null unless that task faulted, becomes the
        // inner exception.
        if (asyncState.CompletionTask.IsCompleted)
            throw new TlsProtocolException(StringFormatter.Format(PartialRequestMessage, new object[] { Name }), asyncState.CompletionTask.Exception);

        // Cancellation is checked only after completion, so a finished flow reports the
        // partial-request error even when it was also cancelled.
        asyncState.CancellationToken.ThrowIfCancellationRequested();
    }

    private static void LogError(ILogWriter2 logger, Exception error, AsyncState2 asyncState) =>
        LogWriter.Write(logger, Rebex.LogLevel.Error, "TLS", ProcessingErrorMessage, new object[] { asyncState, error });

    private static OutputBatch<TState, TlsResult<TOut>> CreateErrorOutput(TlsAlert alert, TState state) =>
        OutputFactory.CreateSingleOutput<TlsResult<TOut>, TState>(state, ResultMonadExtensions.AsResult<TOut>(alert));

    private async Task<OutputBatch<TState, TlsResult<TOut>>> ProcessBaseAsync(DataFlowInput<TlsResult<TIn>> input, TState state)
    {
        // Calling base.ProcessAsync through this helper lets the override await it inside its try
        // block.
        return await base.ProcessAsync(input, state).ConfigureAwait(false);
    }

    /// <summary>
    /// A done batch yields one wrapped item; otherwise each output is wrapped lazily through
    /// Select, keeping the batch's source state.
    /// </summary>
    private static async Task<OutputBatch<TState, TlsResult<TOut>>> WrapResultsAsync(Task<OutputBatch<TState, TOut>> source)
    {
        OutputBatch<TState, TOut> batch = await source.ConfigureAwait(false);
        if (batch.IsDone)
            return OutputFactory.CreateSingleOutput<TlsResult<TOut>, TState>(batch.Source, ResultMonadExtensions.WrapResult<TOut>(batch.Item));

        return OutputFactory.CreateOutputs<TlsResult<TOut>, TState>(batch.Source, batch.Outputs.Select(item => ResultMonadExtensions.WrapResult<TOut>(item)));
    }
}
