/*
 * Builds flow handlers that set a requested length on the PendingMessageBuffer carried as the flow
 * context's request, then emit that buffer as a single successful output. Record handlers request
 * at least the record's consumed length, while message handlers request the length from the
 * message header. Predicates pick which parse results reach each handler.
 */
using System;

internal static class HandshakeResponses
{
	public static Func<RecordParseResult, Unit, IFlowContext, OutputBatch<Unit, TlsResult<PendingMessageBuffer>>> GetRecordResponseFactory()
	{
		return (record, unit, context) =>
		{
			var buffer = context.Request as PendingMessageBuffer;
			// Takes the larger of the buffer's clamp of zero and the record's consumed length;
			// e.g. if ClampLength(0) gives 4 and the record consumed 9, then 9 is requested.
			buffer.RequestedLength = Math.Max(buffer.ClampLength(0), record.ConsumedLength);
			return CreateResponse(buffer, context);
		};
	}

	public static Func<HandshakeMessage2, Unit, IFlowContext, OutputBatch<Unit, TlsResult<PendingMessageBuffer>>> GetCloseResponseFactory()
	{
		return (message, unit, context) =>
		{
			var buffer = context.Request as PendingMessageBuffer;
			Uint24 length = message.Header.Length;
			buffer.RequestedLength = (int)length;
			return CreateResponse(buffer, context);
		};
	}

	public static bool HasMatchingRecord(TlsResult<RecordParseResult> result, IFlowContext context)
	{
		// Alerts never match. Only records of the NeedMoreData or PayloadOnly type do.
		return result.Match(
			alert => false,
			record => record.Type == HandshakeStep.NeedMoreData || record.Type == HandshakeStep.PayloadOnly);
	}

	public static bool IsCloseNotifyResult(TlsResult<HandshakeMessage2> result, IFlowContext context)
	{
		// Only a successful message whose header description is InternalError matches; error
		// results never do.
		if (result.HasValue)
			return IsInternalError(result.Value);
		return false;
	}

	private static OutputBatch<Unit, TlsResult<PendingMessageBuffer>> CreateResponse(PendingMessageBuffer buffer, IFlowContext context)
	{
		var result = ResultMonadExtensions.WrapResult(buffer);
		return OutputFactory.CreateSingleOutput(Unit.Default, result);
	}

	private static bool IsInternalError(HandshakeMessage2 message)
	{
		return message.Header.Description == AlertDescription2.InternalError;
	}
}
