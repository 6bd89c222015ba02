/*
 * Turns received bytes into parsed TLS records, keeping a ParseResult2 between calls. The returned
 * parser joins the previous record's fragment with the new input and asks the key scheduler to
 * parse and decrypt it. It then stores the outcome as the last record for the next call. While
 * early data is arriving and nothing has decrypted yet, retryable decryption errors are logged and
 * the record is skipped, looping over any remaining bytes. Each successful record is appended to
 * the pending message buffer taken from the flow context, and only Parsed records are logged.
 */
using System;
using Rebex;

internal static class TlsPacketReader
{
	public static Func<DataBuffer<byte>, ParseResult2, IFlowContext, OutputBatch<ParseResult2, TlsResult<RecordParseResult>>> CreatePacketParser(IKeyScheduler deserializer, ILogWriter2 log)
	{
		bool flag = deserializer == null;
		if (flag)
		{
			throw new ArgumentNullException("deserializer");
		}
		bool flag2 = log == null;
		if (flag2)
		{
			throw new ArgumentNullException("log");
		}
		return delegate(DataBuffer<byte> input, ParseResult2 state, IFlowContext flowContext)
		{
			bool flag4 = state == null;
			if (flag4)
			{
				state = new ParseResult2();
			}
			RecordParseResult lastRecord = state.LastRecord;
			DataBuffer<byte> data = BufferUtil2.vcv<byte>(lastRecord.FragmentStart, input);
			for (;;)
			{
				bool flag5 = data.dkv;
				if (flag5)
				{
					// When no data remains, the last record is reset and an empty default record
					// is emitted.
					state.LastRecord = RecordParseResult.Default;
					return OutputFactory.CreateSingleOutput<TlsResult<RecordParseResult>, ParseResult2>(state, ResultMonadExtensions.WrapResult<RecordParseResult>(RecordParseResult.Default));
				}
				PendingMessageBuffer pending = flowContext.tex as PendingMessageBuffer;
				// Earlier headers are passed on only while the previous record is still in the
				// NeedMoreData step.
				TlsResult<RecordParseResult> result = deserializer.DeriveKeys(data, (lastRecord.Type == HandshakeStep.NeedMoreData) ? lastRecord.Records : Optional<RecordHeader>.nen, pending.ReceivedVersions, pending.ContentType);
				// ContainsDecryptedData stays set. Once one early-data record decrypts, later
				// failures are no longer skipped and are returned as errors.
				bool flag6 = result.HasValue && pending.IsEarlyData;
				if (flag6)
				{
					state.ContainsDecryptedData = true;
				}
				bool skipped = pending.IsEarlyData && !state.ContainsDecryptedData && result.IsError && ResultExtensions.IsRetryable(result.Error);
				if (skipped)
				{
					log.ygr(LogLevel.Info, "TLS", "Error while decrypting data (skipping O-RTT data).");
					DataBuffer<byte> fragment = DataBuffer<byte>.dkp;
					bool flag11 = result.Error.Data != null;
					if (flag11)
					{
						fragment = result.Error.Data;
					}
					// A skipped record is replaced by one built from the error's remaining data,
					// or from dkp when the error carries none.
					result = RecordParseResult.FromFragment(fragment);
				}
				TlsPacketReader.TrackReceivedRecord(result, pending, log);
				// A failed result stores the default record as LastRecord.
				RecordParseResult record = result.HasValue ? result.Value : RecordParseResult.Default;
				// If a skip left more bytes, the loop parses them next; otherwise the result is
				// stored and emitted. For example, two undecryptable early-data records in one
				// input are both skipped within a single call.
				bool flag13 = skipped && !record.FragmentStart.dkv;
				if (!flag13)
				{
					state.LastRecord = record;
					return OutputFactory.CreateSingleOutput<TlsResult<RecordParseResult>, ParseResult2>(state, result);
				}
				data = record.FragmentStart;
			}
		};
	}

	private static void TrackReceivedRecord(TlsResult<RecordParseResult> result, PendingMessageBuffer pending, ILogWriter2 log)
	{
		bool flag = result.IsError;
		if (flag)
		{
			return;
		}
		RecordParseResult record = result.Value;
		pending.Append(record);
		// Only records in the Parsed step are logged, but every successful record is appended to the
		// request.
		bool flag2 = record.Type == HandshakeStep.Parsed;
		if (flag2)
		{
			TlsPacketReader.LogReceivedPacket(log, record);
		}
	}

	private static void LogReceivedPacket(ILogWriter2 log, RecordParseResult record)
	{
		bool flag = LogWriter.niw(log, LogLevel.Verbose);
		if (flag)
		{
			LogWriter.niz(log, LogLevel.Verbose, "TLS", StringFormatter.Format("Received TLS packet ({0}):", new object[]
			{
				TlsValueHelpers.GetContentTypeName(record.ContentType)
			}), record.Body);
		}
	}

	public class ParseResult2
	{
		public bool ContainsDecryptedData
		{
			get
			{
				return this.containsDecryptedData;
			}
			set
			{
				this.containsDecryptedData = value;
			}
		}

		public RecordParseResult LastRecord
		{
			get
			{
				return this.lastRecord;
			}
			set
			{
				this.lastRecord = value;
			}
		}

		/// <summary>
		/// A new state starts with no decrypted early data and the default record.
		/// </summary>
		public ParseResult2()
		{
			this.ContainsDecryptedData = false;
			this.LastRecord = RecordParseResult.Default;
		}

		private bool containsDecryptedData;

		private RecordParseResult lastRecord;
	}
}
