/*
 * Supplies small delegates over buffered flights: a selector returning an empty byte segment, a
 * pass-through function, and a check for a failed result still awaiting input.
 */
using System;
using Rebex;
// ReSharper disable RedundantTypeArgumentsOfMethod
internal static class ResponseFilters
{
    public static Func<BufferedFlight, AsyncResult<Segment<byte>>> GetPayloadSelector()
    {
        return clientHello => (AsyncResult<Segment<byte>>)Segment<byte>.Empty;
    }

    public static Func<AsyncResult<BufferedFlight>, AsyncResult<BufferedFlight>> GetIdentityFunc()
    {
        return off => off;
    }

    public static bool HasZeroSequenceNumber(AsyncResult<BufferedFlight> clientHello, CallOptions messages)
    {
        // True only when all three hold: the result failed, it awaits input, and its sequence is
        // unset or zero.
        return clientHello.IsFailure && clientHello.Value.IsAwaitingInput &&
               (clientHello.Value.Sequence == null || clientHello.Value.Sequence == 0);
    }
}
