using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rebex;

/// <summary>
/// Dataflow processor working with asynchronous results.
/// </summary>
internal partial class DataflowProcessor<TContext, TResponse, TState> : ProcessorBase<AsyncResult<TContext>, AsyncResult<TResponse>, TState>
{
    /// <summary>
    /// Message used when a request was processed only partially.
    /// </summary>
    public const string PartialProcessingMessage = "Request processed only partially by dataflow ({0}).";

    /// <summary>
    /// Message used when processing of a request failed.
    /// </summary>
    public const string ProcessingErrorMessage = "An error occurred during processing request: {0}\n{1}";

    /// <summary>
    /// Initializes a new instance with the handler.
    /// </summary>
    /// <param name="handler">Handler</param>
    public DataflowProcessor(
        Func<AsyncResult<TContext>, TState, Task<OutputMessage<TState, AsyncResult<TResponse>>>> handler)
        : base(handler, Defaults2.ProcessorSettings, Array.Empty<Hook<AsyncResult<TResponse>>>())
    {
    }

    /// <summary>
    /// Initializes a new instance with the handler.
    /// </summary>
    /// <param name="handler">Handler</param>
    /// <param name="connectionState">Connection state</param>
    public DataflowProcessor(
        Func<AsyncResult<TContext>, TState, Task<OutputMessage<TState, AsyncResult<TResponse>>>> handler,
        Func<AsyncResult<TContext>, CallOptions, bool> connectionState)
        : base(handler, Defaults2.ProcessorSettings, connectionState, Array.Empty<Hook<AsyncResult<TResponse>>>())
    {
    }

    /// <summary>
    /// Initializes a new instance with the handler.
    /// </summary>
    /// <param name="handler">Handler</param>
    /// <param name="connectionState">Connection state</param>
    public DataflowProcessor(
        Func<AsyncResult<TContext>, TState, CallOptions, Task<OutputMessage<TState, AsyncResult<TResponse>>>> handler,
        Func<AsyncResult<TContext>, CallOptions, bool> connectionState)
        : base(handler, Defaults2.ProcessorSettings, connectionState, Array.Empty<Hook<AsyncResult<TResponse>>>())
    {
    }

    /// <summary>
    /// Initializes a new instance with the handler.
    /// </summary>
    /// <param name="handler">Handler</param>
    public DataflowProcessor(
        Func<AsyncResult<TContext>, TState, CallOptions, Task<OutputMessage<TState, AsyncResult<TResponse>>>> handler)
        : base(handler, Defaults2.ProcessorSettings, Array.Empty<Hook<AsyncResult<TResponse>>>())
    {
    }

    /// <summary>
    /// Initializes a new instance with the handler.
    /// </summary>
    /// <param name="handler">Handler</param>
    /// <param name="connectionState">Connection state</param>
    public DataflowProcessor(
        Func<AsyncResult<TContext>, TState, CallOptions, OutputMessage<TState, AsyncResult<TResponse>>> handler,
        Func<AsyncResult<TContext>, CallOptions, bool> connectionState)
        : base(handler, Defaults2.ProcessorSettings, connectionState, Array.Empty<Hook<AsyncResult<TResponse>>>())
    {
    }

    /// <inheritdoc/>
    protected override async Task<OutputMessage<TState, AsyncResult<TResponse>>> ProcessAsync(
        DataFlowInput<AsyncResult<TContext>> input, TState state)
    {
        DataRequestBase request = input.Context.Request;
        ILogSink logSink = input.Context.Log;

        // A failed input passes its error straight through, before the completion and cancellation
        // checks, so an upstream failure is never replaced by a partial-processing or cancellation
        // exception.
        if (input.Input.IsFailure)
        {
            return ToErrorOutput(input.Input.Error, state);
        }

        // This check sits outside the try block, so a request that has already completed or been
        // cancelled throws to the caller instead of becoming a failure result.
        this.EnsureNotCompleted(request);

        OutputMessage<TState, AsyncResult<TResponse>> result;
        try
        {
            // Awaiting inside the try catches both synchronous throws and faulted tasks from the
            // handler, so either becomes a single failure output carrying the unchanged state.
            result = await this.ExecuteAsync(input, state).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            result = OutputBuilder.CreateSingle<AsyncResult<TResponse>, TState>(state, ToResult(ex, request, logSink));
        }

        return result;
    }

    /// <inheritdoc/>
    protected override OutputMessage<TState, AsyncResult<TResponse>> Process(
        DataFlowInput<AsyncResult<TContext>> input, TState state)
    {
        DataRequestBase request = input.Context.Request;
        ILogSink logSink = input.Context.Log;

        if (input.Input.IsFailure)
        {
            return ToErrorOutput(input.Input.Error, state);
        }

        this.EnsureNotCompleted(request);

        OutputMessage<TState, AsyncResult<TResponse>> result;
        try
        {
            // Exceptions from the synchronous handler are converted the same way as in the
            // asynchronous path, so both paths give the same failure output for the same
            // exception.
            result = base.Process(input, state);
        }
        catch (Exception ex)
        {
            result = OutputBuilder.CreateSingle<AsyncResult<TResponse>, TState>(state, ToResult(ex, request, logSink));
        }

        return result;
    }

    /// <summary>
    /// Process error from dataflow.
    /// </summary>
    /// <param name="ex">Exception.</param>
    /// <param name="request">Request.</param>
    /// <param name="logSink">Log sink.</param>
    private static AsyncResult<TResponse> ToResult(Exception ex, DataRequestBase request, ILogSink logSink)
    {
        // Each branch logs the exception, records it on the request and returns the converted
        // error. The checks run from most specific to the general fallback.
        InternalTlsException tlsException = ex as InternalTlsException;
        if (tlsException != null)
        {
            LogError(logSink, ex, request);
            // TLS exceptions keep their alert when converted, so the alert reaches the resulting
            // error.
            ErrorFactory error = new ErrorFactory(tlsException.Alert, tlsException, false);
            request.SetError(tlsException);
            return error;
        }

        PacketFormatException formatException = ex as PacketFormatException;
        if (formatException != null)
        {
            LogError(logSink, formatException, request);
            // Format exceptions are wrapped as a decode error for the result, while the request
            // still records the original format exception.
            ErrorFactory decodeError = (ErrorFactory)new DecodeException(formatException.Message, formatException);
            request.SetError(formatException);
            return decodeError;
        }

        // Any other exception goes through the explicit conversion to an error.
        LogError(logSink, ex, request);
        ErrorFactory otherError = (ErrorFactory)ex;
        request.SetError(ex);
        return otherError;
    }

    /// <summary>
    /// Throws when the request has already completed or was cancelled.
    /// </summary>
    /// <param name="request">Request.</param>
    /// <exception cref="InternalTlsException">Request processed only partially by dataflow.</exception>
    /// <exception cref="OperationCanceledException">Request was cancelled.</exception>
    private void EnsureNotCompleted(DataRequestBase request)
    {
        if (request.Completion.IsCompleted)
        {
            // The message names this processor through Name, and the request's completion
            // exception is attached as the inner exception.
            throw new InternalTlsException(StringFormatter.Format(PartialProcessingMessage, new object[] { Name }), request.Completion.Exception);
        }

        // Cancellation is checked only after completion, so a request that is both completed and
        // cancelled reports partial processing.
        CancellationToken token = request.CancellationToken;
        token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Output a log entry for error.
    /// </summary>
    /// <param name="logSink">Log sink.</param>
    /// <param name="ex">Exception.</param>
    /// <param name="request">Request.</param>
    private static void LogError(ILogSink logSink, Exception ex, DataRequestBase request)
        => LogHelper.Write(
            logSink,
            LogLevel.Error,
            "TLS",
            ProcessingErrorMessage,
            new object[] { request, ex }
        );

    /// <summary>
    /// Creates an output holding the given error.
    /// </summary>
    /// <param name="error">Error.</param>
    /// <param name="state">State.</param>
    private static OutputMessage<TState, AsyncResult<TResponse>> ToErrorOutput(ErrorFactory error, TState state)
        => OutputBuilder.CreateSingle<AsyncResult<TResponse>, TState>(state, DeferredExtensions.Failure<TResponse>(error));

    /// <summary>
    /// Runs the base processing.
    /// </summary>
    /// <param name="input">Input.</param>
    /// <param name="state">State.</param>
    private async Task<OutputMessage<TState, AsyncResult<TResponse>>> ExecuteAsync(
        DataFlowInput<AsyncResult<TContext>> input, TState state)
    {
        return await base.ProcessAsync(input, state).ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps plain results of a task into asynchronous results.
    /// </summary>
    /// <param name="source">Source task.</param>
    /// <returns>Output with wrapped results.</returns>
    private static async Task<OutputMessage<TState, AsyncResult<TResponse>>> ConvertResultAsync(
        Task<OutputMessage<TState, TResponse>> source)
    {
        // A fault of the source task is not caught here and propagates to the awaiting caller
        // unchanged.
        OutputMessage<TState, TResponse> output = await source.ConfigureAwait(false);

        // A single value becomes a single output. Otherwise each item is wrapped as a success and
        // the source state is kept.
        if (output.HasValue)
        {
            return OutputBuilder.CreateSingle<AsyncResult<TResponse>, TState>(output.Source, DeferredExtensions.Success<TResponse>(output.SingleValue));
        }

        IEnumerable<TResponse> items = output.Items;
        // Select is lazy, so items are wrapped only when the output is enumerated, and again on
        // each enumeration.
        return OutputBuilder.CreateMany<AsyncResult<TResponse>, TState>(output.Source, items.Select((TResponse item) => DeferredExtensions.Success<TResponse>(item)));
    }
}
