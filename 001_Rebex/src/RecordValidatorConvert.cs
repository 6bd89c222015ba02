/*
 * Validates deserialized TLS records against the handshake state, and tells apart results that
 * carry application data from those that carry a parsed handshake record. CreateHandshakeValidator
 * returns a function that chains three checks on each record: application data first, then
 * ChangeCipherSpec, then interleaving with a fragmented handshake. Each check returns either the
 * record or an UnexpectedMessage error. The handshake task is fetched again from the supplied
 * function in each check, so its completion state is read at validation time.
 */
using System;
using System.Threading.Tasks;

internal
	static
	class RecordValidatorConvert
{
	public const string
		ChangeCipherSpecNotAllowedMessage = "ChangeCipherSpec record is not allowed.";

	public const string
		InterleavedHandshakeMessage = "Handshake messages must not be interleaved with other record types.";

	public const string
		AppDataNotAllowedMessage = "Application data record is not allowed." +
			  "Reason: Handshake is not completed or/and application data are not protected.";

	private static readonly
		Func<DeserializeRecordResult, Func<Task>, AsyncResult<DeserializeRecordResult>>
		AppDataValidator = AppDataAllowed;

	private static readonly
		Func<DeserializeRecordResult, Func<Task>, AsyncResult<DeserializeRecordResult>>
		ChangeCipherSpecValidator = ChangeCipherSpecDataAllowed;

	private static readonly
		Func<DeserializeRecordResult, DeserializeRecordResult, AsyncResult<DeserializeRecordResult>>
		InterleavingValidator = IsNotHandshakeRecordInterleaved;

	public static
		Func<AsyncResult<DeserializeRecordResult>, DeserializeRecordResult, CallOptions, OutputMessage<DeserializeRecordResult, AsyncResult<DeserializeRecordResult>>>
		CreateHandshakeValidator(
			Func<Task> handshakeTaskFunc)
	{
		if (handshakeTaskFunc == null)
			throw new ArgumentNullException("handshakeTaskFunc");

		return (input, previousRecord, options) =>
		{
			// AppDataAllowed runs directly on the record. Its result feeds
			// ChangeCipherSpecDataAllowed with the same handshake function, and that result feeds
			// IsNotHandshakeRecordInterleaved with the previous record.
			var validatorResult =
				DeferredExtensions.Then<DeserializeRecordResult, DeserializeRecordResult, DeserializeRecordResult>(
					DeferredExtensions.Then<DeserializeRecordResult, Func<Task>, DeserializeRecordResult>(
						AppDataValidator(input.Value, handshakeTaskFunc),
						ChangeCipherSpecValidator,
						handshakeTaskFunc),
					InterleavingValidator,
					previousRecord);

			var result =
				OutputBuilder.CreateSingle(input.Value, validatorResult);
			return result;
		};
	}

	static
		AsyncResult<DeserializeRecordResult>
		ChangeCipherSpecDataAllowed(
			DeserializeRecordResult record,
			Func<Task> handshakeTaskFunc)
	{
		var handshakeTask =
			handshakeTaskFunc();

		// A ChangeCipherSpec record is rejected once records are decryptable or the handshake task
		// has completed. For example, one with Decryptable false while the handshake is still
		// running passes through. Because && short-circuits, Decryptable.Value is read only for
		// ChangeCipherSpec records.
		if
			(record.ContentType == ContentType.ChangeCipherSpec &&
			 (record.Decryptable.Value ||
			  handshakeTask.IsCompleted))
		{
			return
				ErrorFactory.UnexpectedMessage(
					"RecordValidatorNode/changeCipherSpecDataAllowed - " +
					ChangeCipherSpecNotAllowedMessage);
		}

		return record;
	}

	public static
		Func<AsyncResult<DeserializeRecordResult>, Task<AsyncResult<DeserializeRecordResult>>>
		GetRecordProcessor()
	{
		// Wraps the result in a task unchanged, with no validation.
		return
			record =>
			TaskExtensions2.WrapInTask(record);
	}

	public static
		bool
		MatchesApplicationData(
			AsyncResult<DeserializeRecordResult> result,
			CallOptions options)
	{
		// An error result never counts as application data. A record matches when its RecordType
		// is NeedMoreData or PayloadOnly.
		return
			result

				.Match(
					error =>
					false,

					record =>
					record.RecordType == ProtectionKind.NeedMoreData ||
					record.RecordType == ProtectionKind.PayloadOnly);
	}

	public static
		bool
		MatchesHandshakeRecord(
			AsyncResult<DeserializeRecordResult> result,
			CallOptions options)
	{
		// Unlike MatchesApplicationData, an error result matches here. Otherwise only Parsed
		// matches, so no record matches both predicates.
		return
			result

				.Match(
					error =>
					true,

				    record =>
					record.RecordType == ProtectionKind.Parsed);
	}

	static
		AsyncResult<DeserializeRecordResult>
		IsNotHandshakeRecordInterleaved(
			DeserializeRecordResult record,
			DeserializeRecordResult previousRecord)
	{
		// The rule applies only when the previous record is a known fragmented handshake, and then
		// the current record must also be Handshake. A null previousRecord always passes.
		if
			(previousRecord != null &&
			 previousRecord.IsKnownFragmentedHandshake &&
			 record.ContentType != ContentType.Handshake)
		{
			return
				ErrorFactory.UnexpectedMessage(
					"RecordValidatorNode/isNotHandshakeRecordInterleavedWithOtherProtocolRecord - " +
					InterleavedHandshakeMessage);
		}

		return record;
	}

	static
		AsyncResult<DeserializeRecordResult>
		AppDataAllowed(
			DeserializeRecordResult record,
			Func<Task> handshakeTaskFunc)
	{
		var handshakeTask =
			handshakeTaskFunc();

		// Application data needs both a completed handshake task and a decryptable record. For
		// example, a decryptable ApplicationData record that arrives while the handshake is still
		// running is rejected. Other content types pass unchanged.
		if
			(record.ContentType == ContentType.ApplicationData &&
			 (
				 handshakeTask.IsCompleted == false ||
				 record.Decryptable.Value == false
			 )
			)
		{
			return
				ErrorFactory.UnexpectedMessage(
					"RecordValidatorNode/propagationOfTheAppDataAllowed  - " +
					AppDataNotAllowedMessage);
		}

		return record;
	}
}
