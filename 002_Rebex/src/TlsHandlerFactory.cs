/*
 * Supplies handlers and a filter that turn alerts, state transitions and parsed records into one
 * IHandshakeHandler result, built either from the alert or from the flow context's payload. The
 * alert and message handlers complete the context before returning. The transition handler emits
 * nothing while more than one request is pending.
 */
using System;
using System.Linq;

internal static class TlsHandlerFactory
{
    public static Func<TlsAlert2, Unit, IFlowContext, OutputBatch<Unit, TlsResult<IHandshakeHandler>>> GetRecordHandler() =>
        (alert, unit, context) =>
        {
            var tlsAlert = new TlsAlert(alert);
            context.Complete();
            return OutputFactory.CreateSingleOutput<TlsResult<IHandshakeHandler>, Unit>(Unit.Default, ResultMonadExtensions.AsResult<IHandshakeHandler>(tlsAlert));
        };

    public static Func<StateTransition, Unit, IFlowContext, OutputBatch<Unit, TlsResult<IHandshakeHandler>>> GetEnvelopeHandler() => (transition, unit, context) =>
    {
        var request = context.Payload as DataRequest;
        // Example: with PendingCount 3 it releases one and yields an empty batch; only at 1 or
        // less is the request emitted as the handler.
        if (request.PendingCount > 1)
        {
            request.ReleaseOne();
            return OutputFactory.CreateOutputs<TlsResult<IHandshakeHandler>, Unit>(
                Unit.Default, Enumerable.Empty<TlsResult<IHandshakeHandler>>());
        }
        var handler = request as IHandshakeHandler;
        return OutputFactory.CreateSingleOutput<TlsResult<IHandshakeHandler>, Unit>(Unit.Default, ResultMonadExtensions.WrapResult<IHandshakeHandler>(handler));
    };

    public static Func<RecordParseResult, Unit, IFlowContext, OutputBatch<Unit, TlsResult<IHandshakeHandler>>> GetMessageHandler() => (message, unit, context) =>
    {
        IHandshakeHandler handler = context.Payload as PendingMessageBuffer;
        context.Complete();
        return OutputFactory.CreateSingleOutput<TlsResult<IHandshakeHandler>, Unit>(Unit.Default, ResultMonadExtensions.WrapResult<IHandshakeHandler>(handler));
    };

    public static bool IsCloseAlert(TlsResult<RecordParseResult> record, IFlowContext context)
    {
        // Errors match only when IsErrorPropagated is set; values match when parsed with
        // ApplicationData content.
        if (record.IsError)
            return record.Error.IsErrorPropagated;
        var value = record.Value;
        return value.Type == HandshakeStep.Parsed && value.ContentType == RecordType2.ApplicationData;
    }
}
