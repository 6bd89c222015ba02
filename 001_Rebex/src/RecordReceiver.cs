/*
 * Reads a TLS record from a channel: first the five-byte header, then a body whose length the
 * header gives, joined into one buffer. Each call returns the bytes read plus a RecordRequest that
 * holds the unused rest of the buffer and the flight id. The next call for the same flight can
 * read into that space instead of renting a new array. CanContinueReceive decides whether
 * receiving goes on.
 */
using System;
using System.Threading.Tasks;
using Rebex;

internal static class RecordReceiver
{
    /// <summary>
    /// 16640 is 16384 plus 256; the first read is capped at this many bytes and each rented buffer
    /// is at least this large.
    /// </summary>
    private const int MaxRecordLength = 16640;
    private const int RecordHeaderLength = 5;

    public static Func<BufferedFlight, RecordRequest, CallOptions, Task<OutputMessage<RecordRequest, AsyncResult<Segment<byte>>>>> CreateReceiver(IAsyncDisposableChannel receiveChannel)
    {
        if (receiveChannel == null)
            throw new ArgumentNullException(nameof(receiveChannel));

        return ReceiveAsync;

        async Task<OutputMessage<RecordRequest, AsyncResult<Segment<byte>>>> ReceiveAsync(BufferedFlight connection, RecordRequest request, CallOptions options)
        {
            int remaining = Math.Min(MaxRecordLength, connection.ResolveSequence(RecordHeaderLength));
            int? sequence = connection.Sequence;
            // A fresh header read is one where no sequence is in progress and the resolved count
            // is exactly the header size.
            bool expectingHeader = (!sequence.HasValue || sequence == 0) && remaining == RecordHeaderLength;

            Segment<byte> buffer = GetBuffer(connection, request, remaining);
            int received = 0;
            Segment<byte> target = buffer.Slice(0, remaining);

            while (remaining > 0)
            {
                int read = await ChannelExtensions.ReadWithTimeoutAndCancellationAsync(
                    receiveChannel,
                    (ArraySegment<byte>)target,
                    connection.Timeout,
                    connection.CancellationToken).ConfigureAwait(false);

                received += read;
                remaining -= read;

                // Zero bytes means the channel closed; bytes already read are still returned, and
                // only a close with nothing read is reported as an error.
                if (read == 0)
                {
                    if (received != 0)
                        break;

                    var error = new ErrorFactory(MaybeFactory.None<Alert>(), (Optional<Exception>)new ConnectionClosedException(), true);
                    return OutputBuilder.CreateSingle(default(RecordRequest), DeferredExtensions.Fail<Segment<byte>>(error));
                }

                target = target.Slice(read);

                if (remaining == 0 && expectingHeader)
                {
                    expectingHeader = false;
                    // The length is bytes 3 and 4 of the header, high byte first; for example 0x01
                    // then 0x00 give 256.
                    ushort length = (ushort)(buffer[3] << 8 | buffer[4]);
                    // An invalid length ends the loop, so only the header bytes are returned.
                    if (!FragmentInfo.IsValidLength(length))
                        break;

                    remaining = length;
                    // The body goes into the part of the buffer after the header when that part is
                    // large enough, otherwise into a newly rented array.
                    Segment<byte> body = GetBuffer(connection, new RecordRequest(connection, buffer.Slice(received)), length);
                    buffer = buffer.Append(body);
                    target = body.Slice(0, remaining);
                }
            }

            connection.Sequence = 0;
            AsyncResult<Segment<byte>> data = DeferredExtensions.Succeed(buffer.Slice(0, received));
            // Space past the received bytes is handed to the next call through the returned
            // request.
            buffer = buffer.Slice(received);
            return OutputBuilder.CreateSingle(new RecordRequest(connection, buffer), data);
        }
    }

    public static bool CanContinueReceive(AsyncResult<BufferedFlight> result, CallOptions options)
    {
        // Failures and a positive sequence keep receiving; a null sequence is not positive, so the
        // result then depends on IsAwaitingInput.
        if (result.IsFailure)
            return true;

        int? sequence = result.Value.Sequence;
        if (sequence > 0)
            return true;

        return !result.Value.IsAwaitingInput;
    }

    private static Segment<byte> GetBuffer(BufferedFlight flight, RecordRequest request, int minimumLength)
    {
        // Reuse needs a request built by the constructor (a default one has IsReady false), the
        // same flight id and room for minimumLength bytes.
        if (request.IsReady && request.MatchesRecordId(flight))
        {
            Segment<byte> data = request.Data;
            if (data.Count >= minimumLength)
                return request.Data;
        }

        return (Segment<byte>)ArrayPool<byte>.Shared.Rent(MaxRecordLength);
    }

    internal struct RecordRequest
    {
        public RecordRequest(BufferedFlight dataRequest, Segment<byte> data)
        {
            // Assigning default first lets this struct constructor call its own property setters.
            this = default;

            if (dataRequest == null)
                throw new ArgumentNullException(nameof(dataRequest));

            RecordId = dataRequest.Id;
            Data = data;
            IsReady = true;
        }

        public long RecordId { get; private set; }

        public Segment<byte> Data { get; private set; }

        public bool IsReady { get; private set; }

        public bool MatchesRecordId(BufferedFlight flight) => RecordId.Equals(flight.Id);
    }
}
