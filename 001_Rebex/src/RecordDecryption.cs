/*
 * Builds a record decryption step that keeps unfinished record bytes between calls in a
 * DecryptionState and puts them in front of each new chunk. The joined bytes go to the
 * deserializer with the keys and protocol of the BufferedFlight taken from the call options.
 * Successful results are added to that flight. Decryption failures on early data are skipped until
 * one early-data record has decrypted.
 */
using System;
using Rebex;

internal static class RecordDecryption
{
    public static Func<Segment<byte>, DecryptionState, CallOptions, OutputMessage<DecryptionState, AsyncResult<DeserializeRecordResult>>> CreateDecryptor(RecordDeserializerBase deserializer, ILogSink log)
    {
        if (deserializer == null)
            throw new ArgumentNullException(nameof(deserializer));
        if (log == null)
            throw new ArgumentNullException(nameof(log));

        return DecryptRecord;

        OutputMessage<DecryptionState, AsyncResult<DeserializeRecordResult>> DecryptRecord(Segment<byte> data, DecryptionState state, CallOptions options)
        {
            // A null state on the first call starts with an empty last record and no early data
            // seen.
            state = state ?? new DecryptionState();
            DeserializeRecordResult lastRecord = state.LastRecord;
            // Leftover bytes of an unfinished record from the previous call go in front of the new
            // data, so a record split across reads is parsed as one.
            Segment<byte> input = SegmentExtensions.Concat(lastRecord.FragmentStart, data);

            while (true)
            {
                if (input.IsEmpty)
                {
                    // With nothing to parse, the carried record is cleared so the next call starts
                    // fresh, and an empty result is reported as success.
                    state.LastRecord = DeserializeRecordResult.Empty;
                    return OutputBuilder.CreateSingle(state, DeferredExtensions.Succeed(DeserializeRecordResult.Empty));
                }

                BufferedFlight flight = options.Context as BufferedFlight;
                // Fragment info from the previous call is passed on only when that record was left
                // fragmented.
                AsyncResult<DeserializeRecordResult> result = deserializer.Deserialize(
                    input,
                    lastRecord.RecordType == ProtectionKind.Fragmented ? lastRecord.Fragments : Optional<FragmentInfo>.None,
                    flight.Keys,
                    flight.Protocol);

                // Once any early-data record decrypts, later decryption errors with this state are
                // returned instead of skipped.
                if (result.IsSuccess && flight.IsEarlyData)
                    state.SkippedEarlyData = true;

                bool skipped = flight.IsEarlyData
                    && !state.SkippedEarlyData
                    && result.IsFailure
                    && TlsErrors.IsDecryptionError(result.Error);

                if (skipped)
                {
                    log.Write(LogLevel.Info, "TLS", "Error while decrypting data (skipping O-RTT data).");
                    // The error may carry the bytes that follow the undecryptable record; they
                    // become a plain payload result so parsing can go on from there.
                    Segment<byte> remainder = Segment<byte>.Empty;
                    if (result.Error.Data != null)
                        remainder = (Segment<byte>)result.Error.Data;
                    result = (AsyncResult<DeserializeRecordResult>)DeserializeRecordResult.FromPayload(remainder);
                }

                TrackRecord(result, flight, log);
                DeserializeRecordResult record = result.IsSuccess ? result.Value : DeserializeRecordResult.Empty;

                // A normal result, or a skip with nothing left over, ends the call; otherwise the
                // loop parses the leftover bytes at once, without waiting for more data.
                if (!skipped || record.FragmentStart.IsEmpty)
                {
                    state.LastRecord = record;
                    return OutputBuilder.CreateSingle(state, result);
                }

                input = record.FragmentStart;
            }
        }
    }

    private static void TrackRecord(AsyncResult<DeserializeRecordResult> result, BufferedFlight flight, ILogSink log)
    {
        if (result.IsFailure)
            return;

        DeserializeRecordResult record = result.Value;
        flight.AddRecord(record);

        if (record.RecordType == ProtectionKind.Complete)
            LogReceivedRecord(log, record);
    }

    private static void LogReceivedRecord(ILogSink log, DeserializeRecordResult record)
    {
        if (LogHelper.IsEnabled(log, LogLevel.Verbose))
            LogHelper.WriteBinary(
                log,
                LogLevel.Verbose,
                "TLS",
                StringFormatter.Format("Received TLS packet ({0}):", new object[] { TlsHelpers.GetContentTypeName(record.ContentType) }),
                record.Remaining);
    }

    public class DecryptionState
    {
        public DecryptionState()
        {
            SkippedEarlyData = false;
            LastRecord = DeserializeRecordResult.Empty;
        }

        public bool SkippedEarlyData { get; set; }

        public DeserializeRecordResult LastRecord { get; set; }
    }
}
