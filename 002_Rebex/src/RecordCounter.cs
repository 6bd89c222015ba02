/*
 * Counts records read and written, and signals when either count reaches a limit. A plain counter
 * raises a task once the read count (SequenceNumber) or the write count (Epoch) reaches
 * MaxRecordLimit; the task's result says which side reached it. AsReadSide and AsWriteSide wrap a
 * counter as one side of a combined counter. The other side is a fresh counter with the same
 * limit, and the combined counter has its own task. A shared counter that always reads zero stands
 * in where no counting is wanted.
 */
using System;
using System.Threading.Tasks;

internal class RecordCounter : ISequenceSource, ISequenced, IEpochSequenceSource, IEpochSequenced, IDisposable
{
    /// <summary>
    /// A single shared instance; its Dispose does nothing, so handing it out many times is
    /// harmless.
    /// </summary>
    private static readonly RecordCounter EmptyInstance = new NullRecordCounter();

    private ulong sequenceNumber;
    private ulong epoch;

    public RecordCounter() : this(0, 0, ulong.MaxValue)
    {
    }

    public RecordCounter(ulong maxRecordLimit)
        : this(0, 0, maxRecordLimit)
    {
    }

    private RecordCounter(ulong sequenceNumber, ulong epoch, ulong maxRecordLimit)
    {
        this.sequenceNumber = sequenceNumber;
        this.epoch = epoch;
        this.MaxRecordLimit = maxRecordLimit;
        // Each counter owns its own completer. Copies and WithLimits results get a new one and
        // never share a pending signal.
        this.KeyUpdateSignal = new TaskCompleter<MessageDirection>();
        this.KeyUpdateRequested = false;
    }

    public static RecordCounter Empty => EmptyInstance;

    public virtual ulong SequenceNumber => sequenceNumber;
    public virtual ulong Epoch => epoch;

    protected TaskCompleter<MessageDirection> KeyUpdateSignal { get; private set; }

    protected bool KeyUpdateRequested { get; private set; }

    public virtual ulong MaxRecordLimit { get; private set; }

    public virtual Task<MessageDirection> KeyUpdateTask => KeyUpdateSignal.Task;

    public void ClearKeyUpdateRequest() => KeyUpdateRequested = false;

    /// <summary>
    /// Increments before comparing, so the first returned value is 1. With MaxRecordLimit 3, the
    /// calls return 1, 2 and 3, and the third completes the task with Read. TrySetResult makes
    /// later calls at or past the limit leave it unchanged.
    /// </summary>
    public virtual ulong NextSequenceNumber()
    {
        // Checking before the increment keeps the ulong from wrapping to zero; at MaxValue the
        // counter throws instead.
        if (sequenceNumber == ulong.MaxValue)
            throw new TlsProtocolException("TLS 1.3 Record counter overflow.");

        sequenceNumber++;

        if (sequenceNumber >= MaxRecordLimit)
            KeyUpdateSignal.TrySetResult(MessageDirection.Read);

        return sequenceNumber;
    }

    /// <summary>
    /// Same scheme as NextSequenceNumber for the write count, but it completes the task with Write.
    /// </summary>
    public virtual ulong NextEpochSequence()
    {
        if (epoch == ulong.MaxValue)
            throw new TlsProtocolException("TLS 1.3 Record counter overflow.");

        epoch++;

        if (epoch >= MaxRecordLimit)
            KeyUpdateSignal.TrySetResult(MessageDirection.Write);

        return epoch;
    }

    public override string ToString() => StringFormatter.Format("ReadRecordsCount: {0}, " +
                                                                "WriteRecordsCount: {1}, " +
                                                                "MaxRecordLimitBeforeKeyUpdate: {2}",
        new object[] { SequenceNumber, Epoch, MaxRecordLimit });

    /// <summary>
    /// Each null argument keeps the current value. The result is a plain RecordCounter with a new,
    /// uncompleted signal.
    /// </summary>
    public RecordCounter WithLimits(
        ulong? sequenceNumber = null, ulong? epoch = null,
        ulong? maxRecordLimit = null) =>
        new RecordCounter(
            sequenceNumber ?? this.sequenceNumber,
            epoch ?? this.epoch,
            maxRecordLimit ?? MaxRecordLimit);

    /// <summary>
    /// Marks this counter as owned by the combined counter it returns, so its own Dispose does
    /// nothing until that counter clears the flag.
    /// </summary>
    public virtual RecordCounter AsReadSide()
    {
        KeyUpdateRequested = true;
        return new CombinedRecordCounter(this, null);
    }

    public virtual RecordCounter AsWriteSide()
    {
        KeyUpdateRequested = true;
        return new CombinedRecordCounter(null, this);
    }

    public virtual RecordCounter Copy() => WithLimits(null, null, null);

    public void Dispose() => Dispose(true);

    protected virtual void Dispose(bool disposing)
    {
        // A counter owned by a combined counter skips cancelling here. The combined counter's
        // Dispose clears the flag first and then disposes it.
        if (KeyUpdateRequested) return;
        // Cancels only a pending signal, so a key-update result that was already set stays visible
        // to awaiters.
        if (!KeyUpdateSignal.Task.IsCompleted)
            KeyUpdateSignal.TrySetCanceled();
    }

    /// <summary>
    /// Routes reads to one inner counter and writes to the other, and merges both limit signals
    /// into one task.
    /// </summary>
    private class CombinedRecordCounter : RecordCounter
    {
        private readonly RecordCounter readSide;
        private readonly RecordCounter writeSide;
        private readonly TaskCompleter<MessageDirection> combinedKeyUpdateSignal;

        public CombinedRecordCounter(
            RecordCounter left = null,
            RecordCounter right = null)
        {
            // The missing side gets the other side's limit, so both sides of a combined counter
            // share one limit.
            if (left == null) left = new RecordCounter(right.MaxRecordLimit);
            readSide = left;

            if (right == null) right = new RecordCounter(left.MaxRecordLimit);
            writeSide = right;

            combinedKeyUpdateSignal = new TaskCompleter<MessageDirection>();
        }

        public override ulong SequenceNumber => readSide.SequenceNumber;
        public override ulong Epoch => writeSide.Epoch;

        public override ulong NextSequenceNumber()
        {
            // Sampling IsCompleted before and after the call forwards only the call that completes
            // the inner signal. That call is the one that reaches the limit.
            var previouslyCompleted = readSide.KeyUpdateTask.IsCompleted;
            var result = readSide.NextSequenceNumber();
            var completedWithinThisIteration = readSide.KeyUpdateTask.IsCompleted;

            if (completedWithinThisIteration && !previouslyCompleted)
                combinedKeyUpdateSignal.TrySetResult(MessageDirection.Read);

            return result;
        }

        public override ulong NextEpochSequence()
        {
            var previouslyCompleted = writeSide.KeyUpdateTask.IsCompleted;
            var result = writeSide.NextEpochSequence();
            var completedWithinThisIteration = writeSide.KeyUpdateTask.IsCompleted;

            // This reports Write when the write side reached its limit.
            if (completedWithinThisIteration && !previouslyCompleted)
                combinedKeyUpdateSignal.TrySetResult(MessageDirection.Write);

            return result;
        }

        /// <summary>
        /// The limit is taken from the read side only.
        /// </summary>
        public override ulong MaxRecordLimit => readSide.MaxRecordLimit;

        public override RecordCounter Copy() =>
            new CombinedRecordCounter(readSide.Copy(), writeSide.Copy());

        /// <summary>
        /// Callers await this merged task, which completes with whichever side reaches its limit
        /// first.
        /// </summary>
        public override Task<MessageDirection> KeyUpdateTask => combinedKeyUpdateSignal.Task;

        protected override void Dispose(bool disposing)
        {
            // The combined counter disposes itself and then both sides. Each side's ownership flag
            // is cleared first so its own Dispose does not return early.
            if (KeyUpdateRequested) return;
            base.Dispose(disposing);
            writeSide.ClearKeyUpdateRequest();
            writeSide.Dispose();
            readSide.ClearKeyUpdateRequest();
            readSide.Dispose();
        }
    }

    /// <summary>
    /// Always returns zero, and its task is already completed with None.
    /// </summary>
    private class NullRecordCounter : RecordCounter
    {
        public override ulong SequenceNumber => 0UL;
        public override ulong Epoch => 0UL;

        public override ulong NextSequenceNumber() => 0UL;
        public override ulong NextEpochSequence() => 0UL;

        public override ulong MaxRecordLimit => 0UL;

        public override Task<MessageDirection> KeyUpdateTask =>
            CompletedTasks.FromResult<MessageDirection>(MessageDirection.None);

        public override string ToString() => "NullRecordCounter";

        /// <summary>
        /// Wrapping returns the shared instance itself, so no combined counter is built around it.
        /// </summary>
        public override RecordCounter AsReadSide() => this;
        public override RecordCounter AsWriteSide() => this;
        public override RecordCounter Copy() => base.Copy();

        protected override void Dispose(bool disposing)
        {
        }
    }
}
