/*
 * Checks parsed TLS records against the handshake state and against the record that came before.
 * CreateRecordValidator returns a step that chains three checks through SelectWith: application
 * data, then ChangeCipherSpec, then interleaving with a fragmented handshake. Each failing check
 * yields an UnexpectedMessage alert. The two content checks read handshake progress by calling the
 * supplied task factory each time they run. IsEarlyDataRecord and IsKnownRecord classify results
 * by handshake step, and GetPassThroughValidator wraps a result in a task unchanged.
 */
using System;
using System.Threading.Tasks;

internal static class RecordValidation
{
	public static Func<TlsResult<RecordParseResult>, RecordParseResult, IFlowContext, OutputBatch<RecordParseResult, TlsResult<RecordParseResult>>> CreateRecordValidator(Func<Task> handshakeTaskFunc)
	{
		bool flag = handshakeTaskFunc == null;
		if (flag)
		{
			throw new ArgumentNullException("handshakeTaskFunc");
		}
		// The incoming record itself is emitted as the new state, so it becomes previous for the
		// next record whatever the checks decide.
		return (TlsResult<RecordParseResult> result, RecordParseResult previous, IFlowContext flowContext) => OutputFactory.CreateSingleOutput<TlsResult<RecordParseResult>, RecordParseResult>(result.Value, ResultMonadExtensions.SelectWith<RecordParseResult, RecordParseResult, RecordParseResult>(ResultMonadExtensions.SelectWith<RecordParseResult, Func<Task>, RecordParseResult>(RecordValidation.appDataValidator(result.Value, handshakeTaskFunc), RecordValidation.changeCipherSpecValidator, handshakeTaskFunc), RecordValidation.interleavingValidator, previous));
	}

	private static TlsResult<RecordParseResult> ValidateChangeCipherSpec(RecordParseResult record, Func<Task> handshakeTaskFunc)
	{
		// The task is fetched before the content type test, so the factory is called for every
		// record, not only for ChangeCipherSpec records.
		Task handshakeTask = handshakeTaskFunc();
		bool flag = record.ContentType != RecordType2.ChangeCipherSpec;
		if (flag)
		{
			return record;
		}
		// A ChangeCipherSpec record is rejected once the handshake task has completed or when
		// KnownFragmentedHandshake holds true; otherwise it passes unchanged.
		bool flag2 = record.KnownFragmentedHandshake.Value || handshakeTask.IsCompleted;
		if (flag2)
		{
			return TlsAlert.UnexpectedMessageAlert("RecordValidatorNode/changeCipherSpecDataAllowed - ChangeCipherSpec record is not allowed.");
		}
		return record;
	}

	public static Func<TlsResult<RecordParseResult>, Task<TlsResult<RecordParseResult>>> GetPassThroughValidator()
	{
		return (TlsResult<RecordParseResult> result) => TaskExtensions2.WrapInTask<TlsResult<RecordParseResult>>(result);
	}

	public static bool IsEarlyDataRecord(TlsResult<RecordParseResult> result, IFlowContext context)
	{
		// Matches records in the PayloadOnly or NeedMoreData step. Errors never match.
		return result.Match<bool>((TlsAlert error) => false, (RecordParseResult record) => record.Type == HandshakeStep.PayloadOnly || record.Type == HandshakeStep.NeedMoreData);
	}

	public static bool IsKnownRecord(TlsResult<RecordParseResult> result, IFlowContext context)
	{
		// Errors count as known so that they pass on; a record counts only once it has reached the
		// Parsed step.
		return result.Match<bool>((TlsAlert error) => true, (RecordParseResult record) => record.Type == HandshakeStep.Parsed);
	}

	private static TlsResult<RecordParseResult> ValidateNotInterleaved(RecordParseResult record, RecordParseResult previous)
	{
		// With no previous record nothing can be interleaved. Only a non-handshake record that
		// follows a record marked as a known fragmented handshake is rejected. For example, a
		// fragmented handshake record followed by a ChangeCipherSpec record gives the alert.
		bool flag = previous != null && previous.IsKnownFragmentedHandshakeRecord;
		bool flag2 = flag && record.ContentType != RecordType2.Handshake;
		TlsResult<RecordParseResult> result;
		if (flag2)
		{
			result = TlsAlert.UnexpectedMessageAlert("RecordValidatorNode/isNotHandshakeRecordInterleavedWithOtherProtocolRecord - Handshake messages must not be interleaved with other record types.");
		}
		else
		{
			result = record;
		}
		return result;
	}

	private static TlsResult<RecordParseResult> ValidateAppData(RecordParseResult record, Func<Task> handshakeTaskFunc)
	{
		Task handshakeTask = handshakeTaskFunc();
		// Records whose content type byte is not 23 pass unchanged.
		bool flag = (byte)record.ContentType != 23;
		if (flag)
		{
			return record;
		}
		// A content type 23 record is accepted only when the handshake task has completed and
		// KnownFragmentedHandshake.Value is true; if either is false, the alert is returned.
		bool flag2 = handshakeTask.IsCompleted && record.KnownFragmentedHandshake.Value;
		TlsResult<RecordParseResult> result;
		if (!flag2)
		{
			result = TlsAlert.UnexpectedMessageAlert("RecordValidatorNode/propagationOfTheAppDataAllowed  - Application data record is not allowed.Reason: Handshake is not completed or/and application data are not protected.");
		}
		else
		{
			result = record;
		}
		return result;
	}

	/// <summary>
	/// These three constants repeat the text that follows the node prefix in each alert message
	/// above.
	/// </summary>
	public const string ChangeCipherSpecNotAllowedMessage = "ChangeCipherSpec record is not allowed.";

	public const string InterleavedHandshakeMessage = "Handshake messages must not be interleaved with other record types.";

	public const string AppDataNotAllowedMessage = "Application data record is not allowed.Reason: Handshake is not completed or/and application data are not protected.";

	private static readonly Func<RecordParseResult, Func<Task>, TlsResult<RecordParseResult>> appDataValidator = new Func<RecordParseResult, Func<Task>, TlsResult<RecordParseResult>>(RecordValidation.ValidateAppData);

	private static readonly Func<RecordParseResult, Func<Task>, TlsResult<RecordParseResult>> changeCipherSpecValidator = new Func<RecordParseResult, Func<Task>, TlsResult<RecordParseResult>>(RecordValidation.ValidateChangeCipherSpec);

	private static readonly Func<RecordParseResult, RecordParseResult, TlsResult<RecordParseResult>> interleavingValidator = new Func<RecordParseResult, RecordParseResult, TlsResult<RecordParseResult>>(RecordValidation.ValidateNotInterleaved);
}
