/*
 * Pairs a test with a handler for ChangeCipherSpec records. IsChangeCipherSpec picks out matching
 * records. The handler built by CreateChangeCipherSpecHandler writes a debug log line and
 * completes at once with an empty successful segment, so none of the record's bytes are passed on.
 */
using System;
using Rebex;

internal static class ChangeCipherSpecHandlers
{
  public static Func<AsyncResult<DeserializeRecordResult>, System.Threading.Tasks.Task<AsyncResult<Segment<byte>>>> CreateChangeCipherSpecHandler(ILogSink log)
  {
    // The log is checked once, when the handler is built, and the delegate then captures it for
    // every record it handles.
    bool flag = log == null;
    bool flag2 = flag;
    if (flag2)
      throw new ArgumentNullException("log");
    return delegate(AsyncResult<DeserializeRecordResult> record)
    {
      log.Write(LogLevel.Debug, "TLS", "CipherSpec:ChangeCipherSpec was received.");
      return TaskExtensions2.WrapInTask<AsyncResult<Segment<byte>>>(DeferredExtensions.Success<Segment<byte>>(Segment<byte>.Empty));
    };
  }

  /// <summary>
  /// True only for a successful result whose record has protection kind Parsed and content type
  /// ChangeCipherSpec. A failed result is never matched.
  /// </summary>
  public static bool IsChangeCipherSpec(AsyncResult<DeserializeRecordResult> record, CallOptions options)
  {
    bool flag = record.IsSuccess;
    bool flag2 = !flag;
    bool flag3;
    if (flag2)
    {
      flag3 = false;
    }
    else
    {
      bool flag4 = record.Value.RecordType == ProtectionKind.Parsed;
      bool flag5 = flag4;
      if (flag5)
      {
        return record.Value.ContentType == ContentType.ChangeCipherSpec;
      }
      flag3 = false;
    }
    return flag3;
  }
}
