/*
 * Handlers that take a deserialized record or handshake message, write a sequence value onto the
 * BufferedFlight carried in CallOptions.Request, and return it as one successful output. Two
 * predicates pick which inputs reach these handlers.
 */
using System;
using Rebex;

internal static class TlsAlertFilters
{
    public static Func<DeserializeRecordResult, Unit, CallOptions, OutputMessage<Unit, AsyncResult<BufferedFlight>>> GetSessionHandler()
    {
        return (pipeOut, behave, messages) =>
        {
            var ch = messages.Request as BufferedFlight;
            // Takes the larger of ResolveSequence(0) and the consumed count, so a smaller count
            // cannot lower it; 5 and 3 give 5.
            ch.Sequence = Math.Max(ch.ResolveSequence(0), pipeOut.Consumed);
            return WrapFlight(ch, messages);
        };
    }
    public static Func<HandshakeMessage, Unit, CallOptions, OutputMessage<Unit, AsyncResult<BufferedFlight>>> GetCloseHandler()
    {
        return (pipeOut, behave, messages) =>
        {
            var ch = messages.Request as BufferedFlight;
            var size = pipeOut.Header.Length;
            // Here the sequence is simply overwritten with the header length, with no max against
            // the prior value.
            ch.Sequence = (int)size;
            return WrapFlight(ch, messages);
        };
    }
    public static bool MatchesAlertFilter(AsyncResult<DeserializeRecordResult> ping, CallOptions messages)
    {
        // Errors never match; success matches only the two listed record types.
        return ping.Match(error => false, record => record.RecordType == ProtectionKind.NeedMoreData || record.RecordType == ProtectionKind.PayloadOnly);
    }
    public static bool HasFatalAlert(AsyncResult<HandshakeMessage> ack, CallOptions messages)
    {
        return ack.IsSuccess ? HasExpectedType(ack.Value) : false;
    }
    /// <summary>
    /// Shared by both handlers: the same flight instance is wrapped as a success, paired with Unit.
    /// </summary>
    static OutputMessage<Unit, AsyncResult<BufferedFlight>> WrapFlight(BufferedFlight ch, CallOptions messages)
    {
        var behave = DeferredExtensions.Success(ch);
        return OutputBuilder.CreateSingle<AsyncResult<BufferedFlight>, Unit>(Unit.Value, behave);
    }
    static bool HasExpectedType(HandshakeMessage ack) => ack.Header.MessageType == HandshakeType.PseudoEmpty;
}
