/*
 * Builds the pre-shared-key part of a TLS client hello and defines small carrier types that travel
 * through a handshake channel. PskExtensions derives one binder per ticket from a key-schedule
 * secret and a seed built from the truncated hello bytes, then attaches identities and binders as
 * one extension. Records, pending message buffers and delegate actions all hand themselves to a
 * ChannelNode through AcceptVisitor, and the cast they use picks which visitor overload runs.
 * LazyDataflowChannel forwards every call to a ChannelNode it creates on first use.
 * PendingMessageBuffer's reported record type, data and completion state all come from the parsed
 * records it holds, and it can return itself to a pool when reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rebex.Security.Cryptography;

internal static class PskExtensions
{
    /// <summary>
    /// The key-scheduled tickets are computed once and the same sequence goes both to binder
    /// computation and into the returned PskClientHello, so binders and stored tickets come from
    /// one ticket list.
    /// </summary>
    public static TlsResult<PskClientHello> BuildPskClientHello(ClientHelloMessage2 clientHello, HandshakeOptions options, IEnumerable<PskSessionTicket> tickets, DataBuffer<IdentityEntry> identities, FourteenthResource resource, PskBinderDeriverBase binderDeriver)
    {
        IEnumerable<PskTicketWithKeySchedule> ticketsWithKeySchedules = resource.sma(tickets, DataBuffer<byte>.dkp, options.CreateSession());
        return ResultMonadExtensions.Select<ClientHelloMessage2, PskClientHello>(
            ComputePskBinders(clientHello, ticketsWithKeySchedules, identities, DataBuffer<byte>.dkp, binderDeriver),
            hello => new PskClientHello(hello, ticketsWithKeySchedules));
    }

    /// <summary>
    /// Binders are matched to identities by position, so identities must list the tickets in the
    /// same order and number as tickets; the code does not compare the two counts.
    /// </summary>
    public static TlsResult<ClientHelloMessage2> ComputePskBinders(ClientHelloMessage2 clientHello, IEnumerable<PskTicketWithKeySchedule> tickets, DataBuffer<IdentityEntry> identities, DataBuffer<byte> prefix, PskBinderDeriverBase binderDeriver)
    {
        // One seed, built from prefix and the truncated hello bytes, is shared by every binder, so
        // each binder covers the same hello content.
        DataBuffer<byte> binderSeed = BufferUtil2.vcv<byte>(prefix, clientHello.TruncatedHelloBytes);
        // Each ticket gives its key-schedule secret and required hash algorithm, and the deriver
        // makes that ticket's binder with that hash; ToArray fixes the order and runs the
        // derivation once.
        PskBinder[] binders = tickets
            .Select(ticket => new BinderSecretPair<BinderSecret, HashingAlgorithmId>(ticket.KeySchedule.Secrets.noy, ticket.RequiredHashAlgorithmId))
            .Select(pair => binderDeriver.xuw((Secret)pair.BinderSecret, binderSeed, pair.RequiredHashAlgorithmId))
            .ToArray();
        PreSharedKeyExtension extension = new PreSharedKeyExtension(new OfferedPsks(identities, (DataBuffer<PskBinder>)binders));
        return (TlsResult<ClientHelloMessage2>)clientHello.AddPreSharedKeyExtension(extension);
    }

    /// <summary>
    /// The tickets are enumerated twice, once for identities and once for binders, so both arrays
    /// follow the same ticket order; each binder here is a hash buffer fetched from
    /// HashAlgorithmCache for the ticket's original session rather than a derived binder.
    /// </summary>
    public static PreSharedKeyExtension BuildPskIdentities(IEnumerable<PskSessionTicket> tickets)
    {
        IdentityEntry[] identities = tickets
            .Select(ticket => new IdentityEntry(ticket.NewSessionTicket.apy, ticket.ObfuscatedTicketAge))
            .ToArray();
        PskBinder[] binders = tickets
            .Select(ticket => new PskBinder(HashAlgorithmCache.GetCachedHashBuffer(ticket.OriginalSessionData.xul)))
            .ToArray();
        OfferedPsks offered = new OfferedPsks((DataBuffer<IdentityEntry>)identities, (DataBuffer<PskBinder>)binders);
        return new PreSharedKeyExtension(offered, true);
    }
}

/// <summary>
/// Pairs the binder-bearing hello with the tickets used to build it; both are required non-null and
/// cannot be replaced after construction.
/// </summary>
internal class PskClientHello
{
    public PskClientHello(ClientHelloMessage2 newClientHelloMessage, IEnumerable<PskTicketWithKeySchedule> ticketsWithEarlySecrets)
    {
        if (newClientHelloMessage == null) throw new ArgumentNullException(nameof(newClientHelloMessage));
        if (ticketsWithEarlySecrets == null) throw new ArgumentNullException(nameof(ticketsWithEarlySecrets));
        ClientHello = newClientHelloMessage;
        Tickets = ticketsWithEarlySecrets;
    }

    public ClientHelloMessage2 ClientHello { get; private set; }

    public IEnumerable<PskTicketWithKeySchedule> Tickets { get; private set; }
}

/// <summary>
/// Holds the arguments of one send: payload, the completer for the byte count, cancellation and
/// timeout, none of which are validated.
/// </summary>
internal class TimedSendOperation
{
    public TimedSendOperation(DataBuffer<byte> payload, TaskCompleter<int> output, CancellationToken cancellationToken, TimeSpan timeout)
    {
        Payload = payload;
        Output = output;
        CancellationToken = cancellationToken;
        Timeout = timeout;
    }

    public DataBuffer<byte> Payload { get; private set; }

    public TaskCompleter<int> Output { get; private set; }

    public CancellationToken CancellationToken { get; private set; }

    public TimeSpan Timeout { get; private set; }
}

/// <summary>
/// A handshake-direction request whose visitor answers are fixed: record type Handshake, no sending
/// buffer, never complete and data dkp.
/// </summary>
internal class PlainRecord : DataRequest, IHandshakeState, IHandshakeHandler
{
    public PlainRecord(DataBuffer<byte> buffer, int count, long position, CancellationTokenSource cancellationSource)
        : base(MessageDirection.pdl, buffer, count, position, cancellationSource)
    {
    }

    /// <summary>
    /// The -1 goes in the base constructor's last position, the one that PendingMessageBuffer fills
    /// with its timeout.
    /// </summary>
    public PlainRecord(DataBuffer<byte> buffer, TaskCompleter<int> completion, int count, int position, CancellationToken cancellationToken, CancellationTokenSource cancellationSource)
        : base(MessageDirection.pdl, buffer, completion, count, position, cancellationToken, cancellationSource, -1)
    {
    }

    /// <summary>
    /// Casting to IHandshakeState makes the node run its state overload instead of the processor or
    /// step overloads.
    /// </summary>
    Task IHandshakeHandler.HandleAsync(ChannelNode node) => node.AcceptVisitor((IHandshakeState)this);

    DataRequest IHandshakeState.Context => this;

    RecordType2 IHandshakeState.RecordType => RecordType2.Handshake;

    PendingMessageBuffer IHandshakeState.Sender => null;

    bool IHandshakeState.IsComplete => false;

    DataBuffer<byte> IHandshakeState.Data => DataBuffer<byte>.dkp;
}

/// <summary>
/// Delays building the real channel until a member is first used, then forwards every call to that
/// one instance.
/// </summary>
internal class LazyDataflowChannel : ChannelNode, IChannel, IAsyncReaderWriter, IAsyncReader, IDisposable, IAsyncDisposable, IAsyncWriter, ITimedReader
{
    private readonly Lazy<ChannelNode> realChannel;

    public LazyDataflowChannel(Func<ChannelNode> realDataflowChannelCreator)
    {
        if (realDataflowChannelCreator == null) throw new ArgumentNullException(nameof(realDataflowChannelCreator));
        // ExecutionAndPublication runs the creator at most once even under concurrent first calls;
        // if it throws, Lazy caches the exception and every later call rethrows it.
        realChannel = new Lazy<ChannelNode>(realDataflowChannelCreator, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>
    /// Disposing forces the real channel to be created when nothing has used it yet.
    /// </summary>
    public void Dispose() => realChannel.Value.Dispose();

    public ValueTask DisposeAsync() => realChannel.Value.DisposeAsync();

    public Task<int> WriteAsync(ArraySegment<byte> data) => realChannel.Value.WriteAsync(data);

    /// <summary>
    /// These calls go through interface casts because ReadAsync and ReceiveAsync are reached on the
    /// real node through those interfaces.
    /// </summary>
    public Task<int> ReadAsync(ArraySegment<byte> buffer) => ((IAsyncReaderWriter)realChannel.Value).ReadAsync(buffer);

    public Task FlushAsync() => realChannel.Value.FlushAsync();

    public Task<int> ReceiveAsync(SendOptions options) => ((ITimedReader)realChannel.Value).ReceiveAsync(options);

    public Task<int> ReceiveAsync(SendOptions options, TimeSpan timeout) => ((ITimedReader)realChannel.Value).ReceiveAsync(options, timeout);

    public Task AcceptVisitor(IHandshakeState state) => realChannel.Value.AcceptVisitor(state);

    public Task AcceptVisitor(IHandshakeStep step) => realChannel.Value.AcceptVisitor(step);

    public Task AcceptVisitor(IHandshakeProcessor processor) => realChannel.Value.AcceptVisitor(processor);

    public Task<int> ReadRecordAsync(OutgoingRecord record, Optional<HandshakeStateBase> readState, Optional<HandshakeStateBase> writeState) => realChannel.Value.ReadRecordAsync(record, readState, writeState);

    public Task<int> ReadRecordAsync(OutgoingRecord record, Optional<HandshakeStateBase> readState, Optional<HandshakeStateBase> writeState, bool flag) => realChannel.Value.ReadRecordAsync(record, readState, writeState, flag);

    public Task<IFlowContext> GetStatus() => realChannel.Value.GetStatus();

    public ChannelSource<TlsResult<IHandshakeHandler>> Handlers => realChannel.Value.Handlers;

    public Task SendHandshakeAsync(Optional<HandshakeStateBase> state) => realChannel.Value.SendHandshakeAsync(state);
}

/// <summary>
/// Collects parsed records for one read request; the last record decides the reported record type
/// and data.
/// </summary>
internal class PendingMessageBuffer : DataRequest, IHandshakeState, IHandshakeHandler
{
    private List<RecordParseResult> records;
    /// <summary>
    /// Answer given by IsAwaitingData while no record has been appended.
    /// </summary>
    private bool awaitingDataWhenEmpty;
    /// <summary>
    /// Pool to return this instance to on reset; null when the buffer was not taken from a pool.
    /// </summary>
    private ItemList<PendingMessageBuffer> pool;

    /// <summary>
    /// Passes a null pool, so Initialize skips re-initializing the base, which the base constructor
    /// has already done.
    /// </summary>
    public PendingMessageBuffer(DataBuffer<byte> buffer, int count, long position, Optional<HandshakeStateBase> state, TaskCompleter<int> completion, CancellationToken cancellationToken, CancellationTokenSource cancellationSource, int timeout, bool awaitingData)
        : base(MessageDirection.pdj, buffer, completion, count, position, cancellationToken, cancellationSource, timeout)
        => Initialize(buffer, count, position, state, completion, cancellationToken, cancellationSource, timeout, awaitingData, null);

    /// <summary>
    /// Leaves records unset, so Initialize must run before any member that reads the records.
    /// </summary>
    protected PendingMessageBuffer()
    {
    }

    public Optional<AeadTransform> ReceivedVersions { get; private set; }

    public ISequenceSource ContentType { get; private set; }

    public int? RequestedLength { get; set; }

    public IEnumerable<RecordParseResult> Messages => records;

    public int MessageCount => records.Count;

    /// <summary>
    /// False when empty; true only if every record's Type is NeedMoreData.
    /// </summary>
    public bool AllMessagesFinal => records.Count != 0 && records.All(record => record.Type == HandshakeStep.NeedMoreData);

    /// <summary>
    /// True when any record has a positive vfw in its FragmentStart or Header; false when empty.
    /// </summary>
    public bool AnyMessageFinal => records.Any(record => record.FragmentStart.vfw > 0 || record.Header.vfw > 0);

    public bool IsEarlyData { get; private set; }

    public void Append(RecordParseResult record) => records.Add(record);

    /// <summary>
    /// Prefers a positive RequestedLength over the input rather than taking the smaller:
    /// RequestedLength 512 with length 2048 gives 512, and RequestedLength 0 or null gives 2048.
    /// </summary>
    public int ClampLength(int length)
    {
        if (!RequestedLength.HasValue || RequestedLength.Value <= 0)
            return length;
        return RequestedLength.Value;
    }

    public void Initialize(DataBuffer<byte> buffer, int count, long position, Optional<HandshakeStateBase> state, TaskCompleter<int> completion, CancellationToken cancellationToken, CancellationTokenSource cancellationSource, int timeout, bool awaitingData, ItemList<PendingMessageBuffer> itemPool)
    {
        // A pooled instance is being reused, so the base request state is reset here as well.
        if (itemPool != null)
            Initialize(MessageDirection.pdj, buffer, completion, count, position, cancellationToken, cancellationSource, timeout);

        state = state ?? Optional<HandshakeStateBase>.nen;
        if (state.sxz)
        {
            HandshakeStateBase current = state.ibl();
            ReceivedVersions = current.ServerSecret;
            ContentType = current.Buffer;
            // Early data needs the state's Channel at ReadPhase.Body and a Role of obv or obx.
            IsEarlyData = current.Channel == ReadPhase.Body && (current.Role == KeyScheduleStage.obv || current.Role == KeyScheduleStage.obx);
        }
        else
        {
            ReceivedVersions = Optional<AeadTransform>.nen;
            ContentType = RecordCounter.Empty;
            IsEarlyData = false;
        }

        // A new list each time, so records from an earlier use of a pooled instance are dropped.
        records = new List<RecordParseResult>();
        RequestedLength = null;
        awaitingDataWhenEmpty = awaitingData;
        pool = itemPool;
    }

    protected override void OnFinish() => records.Clear();

    /// <summary>
    /// With pin on, exactly one record that is not NeedMoreData and not a handshake record has its
    /// header buffer released; the finally block finishes and, with AllowEarlyData on and a pool
    /// set, returns the instance to the pool whatever happened.
    /// </summary>
    protected override void OnReset()
    {
        try
        {
            if (!FeatureFlags3.pin) return;
            int count = MessageCount;
            if (AllMessagesFinal || count != 1) return;
            RecordParseResult first = Messages.First();
            if (first.ContentType == RecordType2.Handshake) return;
            SegmentExtensions.ReleaseBuffer(first.Header);
        }
        finally
        {
            Finish();
            if (FeatureFlags3.AllowEarlyData && pool != null)
                pool.afw(this);
        }
    }

    Task IHandshakeHandler.HandleAsync(ChannelNode node) => node.AcceptVisitor((IHandshakeState)this);

    DataRequest IHandshakeState.Context => this;

    RecordType2 IHandshakeState.RecordType
    {
        get
        {
            // Gives RecordType2.None when no record has been appended.
            RecordParseResult last = records.LastOrDefault();
            return last != null ? last.ContentType : RecordType2.None;
        }
    }

    PendingMessageBuffer IHandshakeState.Sender => this;

    bool IHandshakeState.IsComplete => AllMessagesFinal;

    /// <summary>
    /// Reads the last record, so List.Last throws InvalidOperationException when records is empty;
    /// only an application-data record not marked NeedMoreData yields its body.
    /// </summary>
    public DataBuffer<byte> Data
    {
        get
        {
            RecordParseResult last = records.Last();
            if (last.ContentType != RecordType2.ApplicationData) return DataBuffer<byte>.dkp;
            if (last.Type != HandshakeStep.NeedMoreData) return last.Body;
            return DataBuffer<byte>.dkp;
        }
    }

    public bool IsAwaitingData
    {
        get
        {
            // With records present, the answer depends only on whether the last record's
            // FragmentStart reports dkv.
            if (records.Count == 0) return awaitingDataWhenEmpty;
            DataBuffer<byte> fragmentStart = records[records.Count - 1].FragmentStart;
            return !fragmentStart.dkv;
        }
    }

    public static PendingMessageBuffer Create() => new PendingMessageBuffer();
}

/// <summary>
/// Wraps an async function as a handshake processor whose outcome is reported through Pending.
/// </summary>
internal class DelegateTaskAction : IHandshakeProcessor, IHandshakeHandler
{
    public DelegateTaskAction(Func<Task> func, TaskCompleter<int> pending)
    {
        if (func == null) throw new ArgumentNullException(nameof(func));
        Function = func;
        Pending = pending;
    }

    public DelegateTaskAction(Func<Task> func) : this(func, new TaskCompleter<int>())
    {
    }

    private Func<Task> Function { get; set; }

    public RequestKind Input => RequestKind.ael;

    public TaskCompleter<int> Pending { get; private set; }

    /// <summary>
    /// Exceptions never leave this method: success sets -1 and a failure is stored on Pending;
    /// TrySet keeps a completer already set by someone else unchanged.
    /// </summary>
    public async Task ProcessAsync()
    {
        try
        {
            await Function().ConfigureAwait(false);
            Pending.TrySetResult(-1);
        }
        catch (Exception ex)
        {
            Pending.TrySetException(ex);
        }
    }

    public void Reset()
    {
    }

    public IFlowContext Finish() => FlowNode.Default;

    public virtual Task HandleAsync(ChannelNode node) => node.AcceptVisitor((IHandshakeProcessor)this);

    /// <summary>
    /// Lets a Func&lt;Task&gt; be passed wherever a DelegateTaskAction is expected, each time with
    /// a new completer.
    /// </summary>
    public static implicit operator DelegateTaskAction(Func<Task> func)
    {
        if (func == null) throw new ArgumentNullException(nameof(func));
        return new DelegateTaskAction(func);
    }
}

/// <summary>
/// A payload tagged with its record content type, an optional tags value and a flag, fixed once
/// built.
/// </summary>
internal class OutgoingRecord
{
    /// <summary>
    /// Converts the ArraySegment to a DataBuffer and uses no tags and an unset flag.
    /// </summary>
    public OutgoingRecord(ArraySegment<byte> payload, RecordType2 contentType)
        : this((DataBuffer<byte>)payload, contentType, Optional<object>.nen, false)
    {
    }

    public OutgoingRecord(DataBuffer<byte> payload, RecordType2 contentType, Optional<object> tags)
        : this(payload, contentType, tags, false)
    {
    }

    public OutgoingRecord(DataBuffer<byte> payload, RecordType2 contentType, Optional<object> tags, bool isFlagged)
    {
        Payload = payload;
        ContentType = contentType;
        // A null Optional is replaced with ListFactory.tvq, so Tags is not null after
        // construction.
        Tags = tags ?? ListFactory.tvq<object>();
        IsFlagged = isFlagged;
    }

    public bool IsFlagged { get; private set; }

    public DataBuffer<byte> Payload { get; private set; }

    public RecordType2 ContentType { get; private set; }

    public Optional<object> Tags { get; private set; }
}
