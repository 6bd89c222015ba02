/*
 * Holds one buffered data request and the records deserialized for it, and exposes them to
 * visitors as an IFlight. The public constructor sets it up directly, while an instance from
 * Create can be prepared through Initialize with a pool. Initialize copies send keys, the record
 * counter and early-data status from an optional channel state. AddRecord fills the list that the
 * completion, pending and payload properties read. OnReset may wipe a lone record, then dispatches
 * and returns the object to its pool.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

internal class BufferedFlight : DataRequest, IFlight, IVisitable
{
	private List<DeserializeRecordResult> records;
	private bool awaitingInput;
	private ExecutionOptions<BufferedFlight> pool;

	public BufferedFlight(
		Segment<byte> buffer,
		int id,
		long timeout,
		Optional<ChannelStateBase> state,
		ResultSource<int> completion,
		CancellationToken cancellationToken,
		CancellationTokenSource cancellationSource,
		int resultCode,
		bool awaitingInput)
		: base(DataRequestKind.Buffered, buffer, completion, id, timeout, cancellationToken, cancellationSource, resultCode)
	{
		Initialize(buffer, id, timeout, state, completion, cancellationToken, cancellationSource, resultCode, awaitingInput, null);
	}

	protected BufferedFlight()
	{
	}

	public Optional<RecordCipherContext> Keys { get; private set; }

	public RecordCounter Protocol { get; private set; }

	public int? Sequence { get; set; }

	public IEnumerable<DeserializeRecordResult> Records
	{
		get { return records; }
	}

	public int RecordCount
	{
		get { return records.Count; }
	}

	public bool AllRecordsComplete
	{
		get
		{
			if (records.Count == 0)
				return false;

			return records.All(r => r.RecordType == ProtectionKind.Plaintext);
		}
	}

	public bool HasPendingData
	{
		get { return records.Any(r => r.FragmentStart.Count > 0 || r.Data.Count > 0); }
	}

	public bool IsEarlyData { get; private set; }

	public void AddRecord(DeserializeRecordResult record)
	{
		records.Add(record);
	}

	public int ResolveSequence(int fallback)
	{
		// Unset or non-positive values fall back: null, 0 or -3 return fallback, while 7 returns
		// 7.
		if (!Sequence.HasValue || Sequence.Value <= 0)
			return fallback;

		return Sequence.Value;
	}

	public void Initialize(
		Segment<byte> buffer,
		int id,
		long timeout,
		Optional<ChannelStateBase> state,
		ResultSource<int> completion,
		CancellationToken cancellationToken,
		CancellationTokenSource cancellationSource,
		int resultCode,
		bool awaitingInput,
		ExecutionOptions<BufferedFlight> pool)
	{
		// The public constructor already ran the base setup with a null pool, so it runs here only
		// for pooled reuse.
		if (pool != null)
			Initialize(DataRequestKind.Buffered, buffer, completion, id, timeout, cancellationToken, cancellationSource, resultCode);

		if (state == null)
			state = Optional<ChannelStateBase>.None;

		if (state.HasValue)
		{
			ChannelStateBase current = state.GetValue();
			Keys = current.SendSlot;
			Protocol = current.RandomSource;
			// Early data only when acting as client with the handshake still at ClientHelloSent or
			// EarlyDataSent.
			IsEarlyData = current.Settings == AlertLevel.Client
				&& (current.HandshakeState == HandshakeContext3.ClientHelloSent || current.HandshakeState == HandshakeContext3.EarlyDataSent);
		}
		else
		{
			Keys = Optional<RecordCipherContext>.None;
			Protocol = RecordCounter2.NullCounter;
			IsEarlyData = false;
		}

		// A fresh list and cleared sequence keep a reused object from carrying records of its
		// previous use.
		records = new List<DeserializeRecordResult>();
		Sequence = null;
		this.awaitingInput = awaitingInput;
		this.pool = pool;
	}

	protected override void OnDispatch()
	{
		records.Clear();
	}

	protected override void OnReset()
	{
		try
		{
			if (!ExtensionFlags2.WipeOnReset)
				return;

			int count = RecordCount;
			// Nothing is wiped when there are no records or all are plaintext; only a single
			// non-handshake record has its Data cleared.
			if (AllRecordsComplete || count == 0)
				return;

			DeserializeRecordResult first = Records.First();
			if (count == 1 && first.ContentType != ContentType.Handshake)
				SecureMemory.Clear(first.Data);
		}
		finally
		{
			// Runs on every path, early returns included, so the flight is always dispatched and,
			// with pooling on, handed back; it must not be used afterwards.
			Dispatch();
			if (ExtensionFlags2.PoolingEnabled && pool != null)
				pool.Return(this);
		}
	}

	Task IVisitable.AcceptVisitor(IVisitor visitor)
	{
		return visitor.AcceptVisitor((IFlight)this);
	}

	DataRequest IFlight.Flight
	{
		get { return this; }
	}

	ContentType IFlight.RecordType
	{
		get
		{
			DeserializeRecordResult last = records.LastOrDefault();
			if (last != null)
				return last.ContentType;

			return ContentType.Invalid;
		}
	}

	BufferedFlight IFlight.Owner
	{
		get { return this; }
	}

	bool IFlight.IsComplete
	{
		get { return AllRecordsComplete; }
	}

	public Segment<byte> LastPayload
	{
		get
		{
			// Last throws on an empty list, so at least one record is required; only protected
			// application data yields its Remaining bytes.
			DeserializeRecordResult last = records.Last();
			if (last.ContentType != ContentType.ApplicationData)
				return Segment<byte>.Empty;

			if (last.RecordType != ProtectionKind.Plaintext)
				return last.Remaining;

			return Segment<byte>.Empty;
		}
	}

	public bool IsAwaitingInput
	{
		get
		{
			// Before any record arrives the initialization flag decides; afterwards a non-empty
			// FragmentStart on the last record means more input is awaited.
			if (records.Count == 0)
				return awaitingInput;

			return !records[records.Count - 1].FragmentStart.IsEmpty;
		}
	}

	public static BufferedFlight Create()
	{
		return new BufferedFlight();
	}
}
