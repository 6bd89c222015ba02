using System;
using System.Threading.Tasks;

/// <summary>
/// Counts the records read and written under the current traffic keys. Each count starts at 0 when
/// keys are installed and must never wrap (RFC 8446 section 5.3); Limit is the number of records
/// after which the keys are to be updated.
/// </summary>
internal class RecordCounter2 : RecordCounter, IWriteRecordCounter, IDisposable
{
	private static readonly RecordCounter2 nullCounter = new NullRecordCounter();

	private ulong readCount;
	private ulong writeCount;
	private readonly ulong limit;
	private readonly TaskCompletionSource<DataRequestKind> limitReached = new TaskCompletionSource<DataRequestKind>(TaskCreationOptions.RunContinuationsAsynchronously);

	public RecordCounter2()
		: this(0, 0, ulong.MaxValue)
	{
	}

	public RecordCounter2(ulong limit)
		: this(0, 0, limit)
	{
	}

	private RecordCounter2(ulong readCount, ulong writeCount, ulong limit)
	{
		this.readCount = readCount;
		this.writeCount = writeCount;
		this.limit = limit;
	}

	/// <summary>
	/// A counter for unprotected records, which take no sequence number: it stays at 0.
	/// </summary>
	public static RecordCounter2 NullCounter => nullCounter;

	public virtual ulong ReadCount => readCount;

	public virtual ulong WriteCount => writeCount;

	public ulong Limit => limit;

	/// <summary>
	/// Completes when the read or the write count reaches the limit (with Read or Write), so that
	/// new keys are due (RFC 8446 section 5.5); a counter with new counts starts a new wait.
	/// </summary>
	public Task<DataRequestKind> Completion => limitReached.Task;

	public override ulong Current => ReadCount;

	ulong IRecordCounterSplit.Current => WriteCount;

	public override void Increment()
	{
		readCount = Next(readCount);
		if (readCount >= limit)
			limitReached.TrySetResult(DataRequestKind.Read);
	}

	void IWriteRecordCounter.Increment()
	{
		IncrementWrite();
	}

	protected virtual void IncrementWrite()
	{
		writeCount = Next(writeCount);
		if (writeCount >= limit)
			limitReached.TrySetResult(DataRequestKind.Write);
	}

	public virtual RecordCounter2 Clone() => new RecordCounter2(readCount, writeCount, limit);

	/// <summary>
	/// A new counter with the given counts and limit, the ones not given kept from this one.
	/// </summary>
	public virtual RecordCounter2 WithCounters(ulong? readCount, ulong? writeCount, ulong? limit)
		=> new RecordCounter2(readCount ?? this.readCount, writeCount ?? this.writeCount, limit ?? this.limit);

	/// <summary>
	/// Counters hold nothing to release.
	/// </summary>
	public void Dispose()
	{
	}

	/// <summary>
	/// The counter after new read keys are installed (a key update of the peer): the read count
	/// starts over.
	/// </summary>
	public RecordCounter2 SplitRead() => WithCounters(0, null, null);

	/// <summary>
	/// The counter after new write keys are installed (an own key update): the write count starts
	/// over.
	/// </summary>
	public RecordCounter2 SplitWrite() => WithCounters(null, 0, null);

	public override string ToString() => StringFormatter.Invariant("ReadCount: {0}, WriteCount: {1}, Limit: {2}", new object[] { ReadCount, WriteCount, limit });

	private static ulong Next(ulong count)
	{
		if (count == ulong.MaxValue)
		{
			throw new InvalidOperationException("TLS record sequence number overflow.");
		}

		return count + 1;
	}

	private sealed class NullRecordCounter : RecordCounter2
	{
		public override ulong ReadCount => 0;

		public override ulong WriteCount => 0;

		public override void Increment()
		{
		}

		protected override void IncrementWrite()
		{
		}

		public override RecordCounter2 Clone() => this;

		public override RecordCounter2 WithCounters(ulong? readCount, ulong? writeCount, ulong? limit) => this;
	}
}
