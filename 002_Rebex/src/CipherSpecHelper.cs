/*
 * Routes parsed ChangeCipherSpec records to a handler that only logs their arrival at debug level
 * and returns an empty byte buffer as a successful result.
 */
using System;
using System.Threading.Tasks;
using Rebex;

internal static class CipherSpecHelper
{
	public static Func<TlsResult<RecordParseResult>, Task<TlsResult<DataBuffer<byte>>>> CreateHandler(ILogWriter2 logger)
	{
		if ((logger == null ? false : true) == false) throw new ArgumentNullException("log");
		return (record) =>
		{
			logger.Write(LogLevel.Debug, "TLS", "CipherSpec:ChangeCipherSpec was received.");
			return TaskExtensions2.WrapInTask(ResultMonadExtensions.WrapResult<DataBuffer<byte>>(DataBuffer<byte>.Empty));
		};
	}

	public static bool ShouldProcessRecord(TlsResult<RecordParseResult> result, IFlowContext context)
	{
		// Results without a value, or not yet parsed, are rejected before the content type is
		// checked.
		if ((result.HasValue == true) && (result.Value.Type == HandshakeStep.Parsed))
		{
			return result.Value.ContentType == RecordType2.ChangeCipherSpec;
		}

		return false;
	}
}
