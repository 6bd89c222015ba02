/*
 * Holds the state shared by the steps of a handshake state machine, and routes incoming handshake
 * messages to per-step handlers. A state built from a previous state takes over that state's
 * outgoing-message queue, state-history stack, record dictionary, extensions holder, certificates
 * and settings by reference, so all states in one chain see the same objects; the first state
 * creates fresh ones. Each HandleMessage overload checks for disposal and null, then runs the
 * matching virtual ProcessMessage inside an exception guard, and derived states override the
 * handlers for the messages they accept. ProcessHandshakeMessage feeds messages into the
 * transcript hash and queues them. TryCompleteHandshake builds a SessionId from the queued
 * messages before clearing the queue and the history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Rebex.Security.Certificates;
using Rebex.Utils.Functional;

/// <summary>
/// Handshake phase common connection state service.
/// </summary>
internal abstract class HandshakeConnectionStateBase : ConnectionState, IDisposable, IEquatable<HandshakeConnectionStateBase>
{
    /// <summary>
    /// Used by CheckMessageExtensions when one extension type appears more than once; {0} receives
    /// the extension name.
    /// </summary>
    private const string FmtExtensions = "Unexpected number of extensions {0}. Expected 1 instance.";
    private readonly AlertLevel _endPointRole;
    private readonly ConnectionContext _stateFactory;
    private readonly CipherSuiteRegistry _messageSerializer;
    private readonly ConnectionInfo _stateId;
    private bool _isDisposed;
    /// <summary>
    /// Counts Finished messages seen by ProcessHandshakeMessage; when it reaches 2, the transcript
    /// hash stops being updated. EnumerateOutgoingMessages can also overwrite it.
    /// </summary>
    private int _finishedCount;
    private Optional<HandshakeContext2> _transcriptHash;
    /// <summary>
    /// Shared by reference with successor states through CopyFrom, so a push made by any state in
    /// the chain is visible to all of them.
    /// </summary>
    private Stack<ConnectionState> _stateHistory;
    private Optional<ChannelStateBase> _record;
    private ILogSink _logger;
    /// <summary>
    /// Shared queue, filled only while _queueOutgoingMessages is true; CreateSessionId later reads
    /// ClientHello or ServerNegotiatedParams messages from it.
    /// </summary>
    private Queue<HandshakeMessage> _outgoingMessages;
    private Optional<ConnectionState> _currentState;
    /// <summary>
    /// The SequenceNumber setter accepts a new value only while this field holds -1.
    /// </summary>
    private long _sequenceNumber;
    /// <summary>
    /// Keyed by each record's HandshakeState; StoreRecord keeps at most one record per key.
    /// </summary>
    private IDictionary<HandshakeContext3, ChannelStateBase> _records;
    private ExceptionHolder<PskTicketWithKeySchedule> _extensions;
    private Optional<SessionTicket> _sessionTicket;
    private Optional<CertificateChain> _localCertificates;
    private Optional<CertificateChain> _remoteCertificates;
    /// <summary>
    /// True for a new chain and copied to successors; CanFinishHandshake sets it to false, after
    /// which ProcessHandshakeMessage stops queuing.
    /// </summary>
    private bool _queueOutgoingMessages;
    /// <summary>
    /// Built lazily by CreateSessionId and cached; Context returns it, or builds it on first use.
    /// </summary>
    private SessionId _sessionId;
    private ClientHandshakeSettings _settings;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="stateFactory">Handshake connection state factory.</param>
    /// <param name="messageSerializer">Message serializer</param>
    /// <param name="previousState">Previous connection state.</param>
    /// <param name="stateId">State identifier</param>
    protected HandshakeConnectionStateBase(ConnectionContext stateFactory, CipherSuiteRegistry messageSerializer, HandshakeConnectionStateBase previousState, ConnectionInfo stateId)
        : this(stateFactory, messageSerializer, previousState.EndPointRole, stateId, previousState.TranscriptHash, previousState.SequenceNumber, previousState)
    {
    }

    /// <summary>
    /// Both protected constructors end here. Validation comes first, then either shared state is
    /// adopted from the predecessor or fresh state is created, and the sequence number is assigned
    /// last.
    /// </summary>
    private HandshakeConnectionStateBase(ConnectionContext stateFactory, CipherSuiteRegistry messageSerializer, AlertLevel endPointRole, ConnectionInfo stateId, Optional<HandshakeContext2> transcriptHash, long sequenceNumber, Optional<HandshakeConnectionStateBase> previousState)
    {
        if (stateFactory == null)
            throw new ArgumentNullException("handshakeConnectionStateFactory");
        if (messageSerializer == null)
            throw new ArgumentNullException("messageSerializer");
        // A zero (default) role or state id is rejected as unset.
        if (endPointRole == 0)
            throw new ArgumentException("endPointRole");
        if (stateId == 0)
            throw new ArgumentException("state");
        if (transcriptHash == null)
            throw new ArgumentNullException("hashService");

        _stateFactory = stateFactory;
        _messageSerializer = messageSerializer;
        _endPointRole = endPointRole;
        _stateId = stateId;
        _transcriptHash = transcriptHash;

        // With a predecessor, CopyFrom links this state to the predecessor's collections; without
        // one, InitializeNew creates empty ones.
        previousState.Match(CopyFrom, InitializeNew);

        // Neither CopyFrom nor InitializeNew touches the sequence number, so the value passed in
        // always wins.
        _sequenceNumber = sequenceNumber;
    }

    /// <summary>
    /// Constructor of the first state of a handshake.
    /// </summary>
    protected HandshakeConnectionStateBase(ConnectionContext stateFactory, CipherSuiteRegistry messageSerializer, AlertLevel endPointRole, ConnectionInfo stateId, long sequenceNumber, Optional<HandshakeContext2> transcriptHash)
        : this(stateFactory, messageSerializer, endPointRole, stateId, transcriptHash, sequenceNumber, Optional<HandshakeConnectionStateBase>.Empty)
    {
    }

    /// <summary>
    /// The hash service.
    /// </summary>
    public Optional<HandshakeContext2> TranscriptHash
    {
        get
        {
            EnsureNotDisposed();
            return _transcriptHash;
        }
        protected set
        {
            EnsureNotDisposed();
            // A present hash is first fed the encoded bytes of the queued messages through
            // AccumulateTranscript, in queue order, before it is stored. For example, with
            // ClientHello and ServerHello queued, a fresh hash is updated with both before
            // assignment. An empty value stays empty.
            _transcriptHash = Enumerables.Map<HandshakeContext2, HandshakeContext2>(value, AccumulateTranscript);
        }
    }

    public ILogSink Logger
    {
        get
        {
            EnsureNotDisposed();
            // Falls back to LogDefaults.Default when no sink is set; Dispose clears the field.
            return _logger ?? LogDefaults.Default;
        }
        internal set
        {
            EnsureNotDisposed();
            _logger = value;
        }
    }

    public ExceptionHolder<PskTicketWithKeySchedule> Extensions
    {
        get
        {
            EnsureNotDisposed();
            return _extensions;
        }
    }

    public ClientHandshakeSettings Settings
    {
        get
        {
            EnsureNotDisposed();
            return _settings;
        }
        set
        {
            EnsureNotDisposed();
            _settings = value;
        }
    }

    /// <summary>
    /// Handshake connection state factory.
    /// </summary>
    protected ConnectionContext StateFactory
    {
        get
        {
            EnsureNotDisposed();
            return _stateFactory;
        }
    }

    protected bool IsExtendedMode
    {
        get
        {
            EnsureNotDisposed();
            // Reads _settings directly. On a new chain Settings starts as null, so Settings must
            // be assigned before this property is read.
            return _settings.EnableCompression;
        }
    }

    /// <summary>
    /// Each overload wraps its handler in GuardedProcess. The compile-time type of the argument
    /// picks which ProcessMessage runs.
    /// </summary>
    public AsyncResult<StateTransition> HandleMessage(ClientStartHandshakeMessage message) => GuardedProcess(message, () => ProcessMessage(message));

    public AsyncResult<StateTransition> HandleMessage(ServerHandshakeStartMessage message) => GuardedProcess(message, () => ProcessMessage(message));

    public AsyncResult<StateTransition> HandleMessage(KeyUpdateMessage message) => GuardedProcess(message, () => ProcessMessage(message));

    public AsyncResult<StateTransition> HandleMessage(CertificateRequestMessage message) => GuardedProcess(message, () => ProcessMessage(message));

    public AsyncResult<StateTransition> HandleMessage(CertificateMessage message) => GuardedProcess(message, () => ProcessMessage(message));

    public AsyncResult<StateTransition> HandleMessage(CertificateVerifyMessage message) => GuardedProcess(message, () => ProcessMessage(message));

    public AsyncResult<StateTransition> HandleMessage(ServerHelloMessage message) => GuardedProcess(message, () => ProcessMessage(message));

    public AsyncResult<StateTransition> HandleMessage(EncryptedExtensionsMessage message) => GuardedProcess(message, () => ProcessMessage(message));

    public AsyncResult<StateTransition> HandleMessage(FinishedMessage message) => GuardedProcess(message, () => ProcessMessage(message));

    public AsyncResult<StateTransition> HandleMessage(NewSessionTicketMessage message) => GuardedProcess(message, () => ProcessMessage(message));

    public AsyncResult<StateTransition> HandleMessage(ClientHelloMessage message) => GuardedProcess(message, () => ProcessMessage(message));

    public AsyncResult<StateTransition> HandleMessage(EndOfEarlyDataMessage message) => GuardedProcess(message, () => ProcessMessage(message));

    public AsyncResult<StateTransition> HandleMessage(ClientDisconnectedMessage message) => GuardedProcess(message, () => ProcessMessage(message));

    public AsyncResult<StateTransition> HandleMessage(ServerNegotiatedParamsMessage message) => GuardedProcess(message, () => ProcessMessage(message));

    public AsyncResult<StateTransition> HandleMessage(EntryNewStateMessage message) => GuardedProcess(message, () => ProcessMessage(message));

    public AsyncResult<StateTransition> HandleMessage(InitKeyUpdateMessage message) => GuardedProcess(message, () => ProcessMessage(message));

    public virtual Optional<ChannelStateBase> GetRecord(HandshakeContext3 key)
    {
        EnsureNotDisposed();
        return Lookup.TryFind(_records, key);
    }

    /// <summary>
    /// Reads the record before removing it, so the caller receives the removed value. The removed
    /// record is not disposed; the caller takes ownership of it. Removing an absent key leaves the
    /// dictionary unchanged.
    /// </summary>
    public virtual Optional<ChannelStateBase> RemoveRecord(HandshakeContext3 key)
    {
        EnsureNotDisposed();
        var record = GetRecord(key);
        _records.Remove(key);
        return record;
    }

    /// <summary>
    /// Disposes every stored record and empties the shared dictionary, then clears Records.
    /// Assigning an empty Optional skips StoreRecord, so nothing is re-added.
    /// </summary>
    public void Reset()
    {
        EnsureNotDisposed();
        EnumerableExtensions.ForEach(_records, record => record.Value.Dispose());
        _records.Clear();
        Records = new Optional<ChannelStateBase>();
    }

    /// <summary>
    /// A second call returns immediately. _isDisposed is set in finally, so this holds even when
    /// Dispose(true) threw.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
            return;

        try
        {
            Dispose(true);
        }
        catch (Exception ex)
        {
            // Exceptions from cleanup are logged at verbose level and not rethrown.
            LogHelper.Write(_logger ?? LogDefaults.Default, Rebex.LogLevel.Verbose, "TLS", "HandshakeConnectionState - Exception while disposing: {0}", new object[] { ex });
        }
        finally
        {
            _logger = null;
            _isDisposed = true;
        }
    }

    /// <summary>
    /// Equality compares only the state id and sequence number, not the shared collections or
    /// certificates.
    /// </summary>
    public bool Equals(HandshakeConnectionStateBase other)
    {
        EnsureNotDisposed();

        if (other == null)
            return false;
        if (ReferenceEquals(this, other))
            return true;
        return _stateId == other._stateId && _sequenceNumber == other._sequenceNumber;
    }

    public Optional<ChannelStateBase> Records
    {
        get
        {
            EnsureNotDisposed();
            return _record;
        }
        protected set
        {
            EnsureNotDisposed();
            _record = value;
            // A present record is also stored in _records under its HandshakeState, replacing any
            // earlier record with that key. An empty value leaves the dictionary untouched.
            _record.Match(StoreRecord, () => { });
        }
    }

    public long SequenceNumber
    {
        get
        {
            EnsureNotDisposed();
            return _sequenceNumber;
        }
        // Write-once: allowed only while the current value is -1, and only with a non-negative
        // value. For example, a state created with -1 accepts 0 once; a later set throws
        // InvalidOperationException.
        protected set
        {
            EnsureNotDisposed();

            if (_sequenceNumber != -1)
                throw new InvalidOperationException();

            if (value < 0)
                throw new ArgumentException("value");

            _sequenceNumber = value;
        }
    }

    /// <summary>
    /// The connection state stack.
    /// </summary>
    public IEnumerable<ConnectionState> StateHistory
    {
        get
        {
            EnsureNotDisposed();
            // Returns the live shared stack, not a copy. A push made while a caller enumerates it
            // makes that enumeration throw InvalidOperationException.
            return _stateHistory;
        }
    }

    /// <summary>
    /// The previous connection state.
    /// </summary>
    public Optional<ConnectionState> CurrentState
    {
        get
        {
            EnsureNotDisposed();
            // CopyFrom sets this to the predecessor state. It is empty on a new chain and after
            // ClearStateHistory.
            return _currentState;
        }
    }

    /// <summary>
    /// A queue with outgoing messages. 
    /// </summary>
    public IEnumerable<HandshakeMessage> OutgoingMessages
    {
        get
        {
            EnsureNotDisposed();
            // Returns the live shared queue rather than a snapshot.
            return _outgoingMessages;
        }
    }

    /// <summary>
    /// The endpoint role: client or server.
    /// </summary>
    public AlertLevel EndPointRole
    {
        get
        {
            EnsureNotDisposed();
            return _endPointRole;
        }
    }

    /// <summary>
    /// The handshake connection state.
    /// </summary>
    public ConnectionInfo StateId
    {
        get
        {
            EnsureNotDisposed();
            return _stateId;
        }
    }

    /// <summary>
    /// Message serializer.
    /// </summary>
    public CipherSuiteRegistry MessageSerializer
    {
        get
        {
            EnsureNotDisposed();
            return _messageSerializer;
        }
    }

    public Optional<SessionTicket> SessionTickets
    {
        get
        {
            EnsureNotDisposed();
            return _sessionTicket;
        }
        set
        {
            EnsureNotDisposed();
            _sessionTicket = value;
        }
    }

    /// <summary>
    /// Local certificate chain.
    /// </summary>
    public Optional<CertificateChain> LocalCertificates
    {
        get
        {
            EnsureNotDisposed();
            return _localCertificates;
        }
        protected set
        {
            EnsureNotDisposed();
            _localCertificates = value;
        }
    }

    /// <summary>
    /// Remote certificate chain.
    /// </summary>
    public Optional<CertificateChain> RemoteCertificates
    {
        get
        {
            EnsureNotDisposed();
            return _remoteCertificates;
        }
        protected set
        {
            EnsureNotDisposed();
            _remoteCertificates = value;
        }
    }

    public SessionId Context
    {
        get
        {
            EnsureNotDisposed();
            // On first use this builds the SessionId. That requires a transcript hash and, on a
            // server, a queued ClientHello or, on a client, a queued
            // ServerNegotiatedParamsMessage.
            return _sessionId ?? CreateSessionId();
        }
    }

    public virtual IEnumerable<T> GetOutgoingMessages<T>() where T : HandshakeMessage
    {
        EnsureNotDisposed();
        // Filters the shared queue by runtime type and keeps queue order.
        return _outgoingMessages.OfType<T>();
    }

    /// <summary>
    /// Returns the specific message class from the outgoing message queue.
    /// </summary>
    /// <typeparam name="T">The type of message to find. Must inherit from <see cref="HandshakeMessage" />.</typeparam>
    public virtual Optional<T> GetSingleOutgoingMessage<T>() where T : HandshakeMessage
    {
        EnsureNotDisposed();
        // SingleOrDefault throws InvalidOperationException when more than one message of type T is
        // queued.
        return _outgoingMessages.OfType<T>().SingleOrDefault();
    }

    public override bool Equals(object obj)
    {
        EnsureNotDisposed();

        if (obj == null)
            return false;
        if (ReferenceEquals(this, obj))
            return true;
        // The exact runtime types must match, so two different derived states with the same id and
        // sequence number are not equal here.
        if (obj.GetType() != GetType())
            return false;
        return Equals((HandshakeConnectionStateBase)obj);
    }

    public override int GetHashCode()
    {
        // Combines the same two fields Equals compares, so equal states hash alike. Example: state
        // id 3 and sequence 5 give 1191 ^ 5 = 1186.
        return ((int)_stateId * 397) ^ _sequenceNumber.GetHashCode();
    }

    public override string ToString()
    {
        EnsureNotDisposed();
        return StringFormatter.Format("StateId: {0}", new object[] { _stateId });
    }

    /// <summary>
    /// Pseudo messages skip the hash and the Finished count but are still queued. Once two Finished
    /// messages have been counted, later messages no longer change the hash. Returns the same
    /// message instance.
    /// </summary>
    public virtual AsyncResult<HandshakeMessage> ProcessHandshakeMessage(HandshakeMessage handshakeMessage)
    {
        if (handshakeMessage == null)
            throw new ArgumentNullException("handshakeMessage");

        if (!handshakeMessage.IsPseudoMessage && !IsHandshakeFinished())
        {
            _transcriptHash.Match(hash => hash.Update(handshakeMessage.EncodedBytes), () => { });

            // Only non-pseudo Finished messages seen before completion are counted here.
            if (handshakeMessage.Header.MessageType == HandshakeType.Finished)
                _finishedCount++;
        }

        if (_queueOutgoingMessages)
            _outgoingMessages.Enqueue(handshakeMessage);

        return handshakeMessage;
    }

    /// <summary>
    /// Serializes a message.
    /// </summary>
    /// <param name="message">Message to serialize.</param>
    public virtual AsyncResult<HandshakeMessage> SerializeMessage(HandshakeMessage message)
    {
        // Stores the serialized bytes on the message and returns the same instance.
        var bytes = MessageSerializer.Serialize(message);
        message.Bytes = bytes;
        return message;
    }

    /// <summary>
    /// Verifies if the handshake connection state is disposed.
    /// </summary>
    protected virtual void EnsureNotDisposed()
    {
        if (_isDisposed)
            ThrowHelper.ThrowObjectDisposed(GetType());
    }

    /// <summary>
    /// Succeeds only when the completion flag for this role is set. On success, further messages
    /// stop being queued.
    /// </summary>
    protected virtual AsyncResult<bool> CanFinishHandshake()
    {
        if ((EndPointRole == AlertLevel.Server && ExtensionFlags2.AllowServerCompletion)
            || (EndPointRole == AlertLevel.Client && ExtensionFlags2.AllowClientCompletion))
        {
            _queueOutgoingMessages = false;
            return true;
        }

        return false;
    }

    /// <summary>
    /// A state that is already Disconnected returns a transition to itself. Any other state asks
    /// the factory for a Disconnected state built from this one, using MessageFlags.
    /// </summary>
    protected virtual AsyncResult<StateTransition> ProcessMessage(ClientDisconnectedMessage message) => StateId == ConnectionInfo.Disconnected ? new StateTransition(this) : new StateTransition(StateFactory.Create(this, ConnectionInfo.Disconnected, MessageFlags));

    /// <summary>
    /// The base handlers reject the message as unexpected and name its handshake type; derived
    /// states override the ones they accept.
    /// </summary>
    protected virtual AsyncResult<StateTransition> ProcessMessage(CertificateRequestMessage message) => ErrorFactory.UnexpectedMessage(TlsHelpers.GetHandshakeTypeName(message.Header.MessageType));

    protected virtual AsyncResult<StateTransition> ProcessMessage(CertificateMessage message) => ErrorFactory.UnexpectedMessage(TlsHelpers.GetHandshakeTypeName(message.Header.MessageType));

    protected virtual AsyncResult<StateTransition> ProcessMessage(CertificateVerifyMessage message) => ErrorFactory.UnexpectedMessage(TlsHelpers.GetHandshakeTypeName(message.Header.MessageType));

    protected virtual AsyncResult<StateTransition> ProcessMessage(ServerHelloMessage message) => ErrorFactory.UnexpectedMessage(TlsHelpers.GetHandshakeTypeName(message.Header.MessageType));

    protected virtual AsyncResult<StateTransition> ProcessMessage(FinishedMessage message) => ErrorFactory.UnexpectedMessage(TlsHelpers.GetHandshakeTypeName(message.Header.MessageType));

    protected virtual AsyncResult<StateTransition> ProcessMessage(NewSessionTicketMessage message) => ErrorFactory.UnexpectedMessage(TlsHelpers.GetHandshakeTypeName(message.Header.MessageType));

    protected virtual AsyncResult<StateTransition> ProcessMessage(ClientHelloMessage message) => ErrorFactory.UnexpectedMessage(TlsHelpers.GetHandshakeTypeName(message.Header.MessageType));

    protected virtual AsyncResult<StateTransition> ProcessMessage(EndOfEarlyDataMessage message) => ErrorFactory.UnexpectedMessage(TlsHelpers.GetHandshakeTypeName(message.Header.MessageType));

    /// <summary>
    /// Unlike the network messages, this handler and the other start, negotiated-params and
    /// key-update handlers report an internal error with no inner exception.
    /// </summary>
    protected virtual AsyncResult<StateTransition> ProcessMessage(ClientStartHandshakeMessage message) => ErrorFactory.InternalError(Optional<Exception>.Empty);

    protected virtual AsyncResult<StateTransition> ProcessMessage(KeyUpdateMessage message) => ErrorFactory.UnexpectedMessage(TlsHelpers.GetHandshakeTypeName(message.Header.MessageType));

    protected virtual AsyncResult<StateTransition> ProcessMessage(ServerNegotiatedParamsMessage message) => ErrorFactory.InternalError(Optional<Exception>.Empty);

    protected virtual AsyncResult<StateTransition> ProcessMessage(EncryptedExtensionsMessage message) => ErrorFactory.UnexpectedMessage(TlsHelpers.GetHandshakeTypeName(message.Header.MessageType));

    protected virtual AsyncResult<StateTransition> ProcessMessage(ServerHandshakeStartMessage message) => ErrorFactory.InternalError(Optional<Exception>.Empty);

    protected virtual AsyncResult<StateTransition> ProcessMessage(InitKeyUpdateMessage message) => ErrorFactory.InternalError(Optional<Exception>.Empty);

    protected virtual AsyncResult<StateTransition> ProcessMessage(EntryNewStateMessage message)
    {
        // Pushes this state onto the shared history first. It then returns the message's NextState
        // if one is present, otherwise a transition that stays in this state.
        return DeferredExtensions.SelectMany<Unit, StateTransition, StateTransition>(
            PushState(this),
            unit => message.NextState.Match<AsyncResult<StateTransition>>(transition => DeferredExtensions.FromResult(transition), () => new StateTransition(this)),
            (unit, transition) => transition);
    }

    /// <summary>
    /// Verifies the presence of duplicate or unexpected extensions in the <paramref name="messageExtensions"/>.
    /// </summary>
    /// <param name="allowedExtensions">Allowed extensions.</param>
    /// <param name="messageExtensions">Extensions to verify</param>
    protected AsyncResult<Unit> CheckMessageExtensions(Segment<Extension> allowedExtensions, Segment<Extension> messageExtensions)
    {
        // Duplicates are checked before unknown types, and only the first offender is reported.
        // Example: [server_name, server_name] gives IllegalParameter naming server_name; [A, B]
        // with only A allowed gives UnsupportedExtension naming B. An empty list passes.
        var groups = messageExtensions.GroupBy(extension => extension.Type).ToArray();

        if (groups.Any(grouping => grouping.Count() > 1))
        {
            var duplicate = groups.First(grouping => grouping.Count() > 1);
            return ErrorFactory.IllegalParameter("HandshakeConnectionStateBase/CheckMessageExtensions - " + StringFormatter.Format(FmtExtensions, new object[] { TlsHelpers.GetExtensionName(duplicate.Key) }));
        }

        // Compares only extension types, with set semantics, so repeated allowed entries do not
        // matter.
        var exceptExtensions = messageExtensions.Select(extension => extension.Type).Except(allowedExtensions.Select(extension => extension.Type)).ToArray();
        if (!exceptExtensions.Any())
            return Unit.Value;

        return ErrorFactory.UnsupportedExtension(TlsHelpers.GetExtensionName(exceptExtensions.First()));
    }

    /// <summary>
    /// Taken from the settings' Transcript when settings exist, otherwise ResourceSet.Shared.
    /// </summary>
    protected ResourceSet MessageFlags => _settings != null ? _settings.Transcript : ResourceSet.Shared;

    protected virtual AsyncResult<Unit> PushState(ConnectionState connectionState)
    {
        if (connectionState == null)
            throw new ArgumentNullException("connectionState");

        // The stack is shared with every state in the chain.
        _stateHistory.Push(connectionState);
        return Unit.Value;
    }

    /// <summary>
    /// The hash, certificates, records, queued messages, history and settings are shared with other
    /// states in the chain, so disposing one state disposes them for all of those states.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposing)
            return;

        if (_transcriptHash.HasValue)
            _transcriptHash.GetValue().Dispose();

        if (_localCertificates.HasValue)
            _localCertificates.GetValue().Dispose();

        if (_remoteCertificates.HasValue)
            _remoteCertificates.GetValue().Dispose();

        DisposeRecords();
        DisposeOutgoingMessages();
        ClearStateHistory();

        if (_settings != null)
            _settings.Dispose();
    }

    protected virtual AsyncResult<bool> TryCompleteHandshake()
    {
        // Same role check as CanFinishHandshake. On failure it returns false with no side effects.
        if (!((EndPointRole == AlertLevel.Server && ExtensionFlags2.AllowServerCompletion)
            || (EndPointRole == AlertLevel.Client && ExtensionFlags2.AllowClientCompletion)))
            return false;

        // Must run before DisposeOutgoingMessages, because CreateSessionId reads ClientHello or
        // ServerNegotiatedParams messages from the queue.
        CreateSessionId();
        DisposeOutgoingMessages();
        ClearStateHistory();
        // Turns off queuing once the queue and history have been cleared.
        return CanFinishHandshake();
    }

    /// <summary>
    /// Lazily yields the non-pseudo queued messages in order and stops after the second Finished
    /// message. Pseudo messages still count as Finished if their type is Finished. Example:
    /// [ClientHello, pseudo, Finished] yields ClientHello and Finished.
    /// </summary>
    protected IEnumerable<HandshakeMessage> EnumerateOutgoingMessages()
    {
        var finishedCount = 0;

        foreach (var message in OutgoingMessages)
        {
            if (!message.IsPseudoMessage)
                yield return message;

            if (message.Header.MessageType == HandshakeType.Finished)
                finishedCount++;

            if (finishedCount == 2)
                yield break;
        }

        // Reached only when the caller enumerates to the end and fewer than two Finished messages
        // are queued. With two, yield break leaves _finishedCount unchanged.
        _finishedCount = finishedCount;
    }

    private AsyncResult<StateTransition> GuardedProcess(HandshakeMessage message, Func<AsyncResult<StateTransition>> process)
    {
        EnsureNotDisposed();

        if (message == null)
            throw new ArgumentNullException("message");

        // The disposal and null checks throw directly. Exceptions thrown inside the handler become
        // internal-error results through ToInternalError.
        return FuncUtils.WithExceptionGuard<AsyncResult<StateTransition>>(process, ToInternalError);
    }

    private static AsyncResult<StateTransition> ToInternalError(Exception exception) => ErrorFactory.InternalError(exception);

    /// <summary>
    /// A server duplicates its own chain and takes server names from the last queued ClientHello. A
    /// client has no local chain and takes names from the negotiated params' OptionalCertificate.
    /// The remote chain is always duplicated. The result is cached in _sessionId.
    /// </summary>
    private SessionId CreateSessionId()
    {
        var isServer = EndPointRole == AlertLevel.Server;
        var localChain = isServer
            ? Enumerables.Map<CertificateChain, CertificateChain>(LocalCertificates, chain => chain.Duplicate())
            : Optional<CertificateChain>.Empty;
        var names = Segment<ServerName2>.Empty;

        if (isServer)
        {
            // Last throws InvalidOperationException when no ClientHello is queued. SingleOrDefault
            // throws if the ServerName extension appears more than once, and gives null when it is
            // absent.
            var extension = GetOutgoingMessages<ClientHelloMessage>().Last().GetExtensions(ExtensionType.ServerName).SingleOrDefault();
            if (extension != null)
            {
                var serverName = extension.As<ServerNameExtension>();
                names = serverName.Names;
            }
        }
        else
        {
            var serverName = GetSingleOutgoingMessage<ServerNegotiatedParamsMessage>().GetValue().OptionalCertificate;
            if (serverName.HasValue)
                names = serverName.GetValue().Names;
        }

        // Requires the transcript hash to be present.
        var hashAlgorithm = _transcriptHash.GetValue().HashAlgorithm;
        var chains = new ChainHolder(Enumerables.Map<CertificateChain, CertificateChain>(RemoteCertificates, chain => chain.Duplicate()), localChain);

        _sessionId = new SessionId(SequenceNumber, EndPointRole, chains, names, hashAlgorithm, SessionTickets);
        return _sessionId;
    }

    private bool IsHandshakeFinished() => _finishedCount == 2;

    /// <summary>
    /// Disposes stored records.
    /// </summary>
    private void DisposeRecords()
    {
        // Each record is disposed before the shared dictionary is emptied.
        foreach (var keyValuePair in _records)
            keyValuePair.Value.Retain().Dispose();

        _records.Clear();
    }

    private void ClearStateHistory()
    {
        _stateHistory.Clear();
        // CurrentState is cleared along with the history.
        _currentState = Optional<ConnectionState>.Empty;
    }

    /// <summary>
    /// Disposes outgoing messages.
    /// </summary>
    private void DisposeOutgoingMessages()
    {
        // Disposes each queued message, then empties the shared queue.
        foreach (var handshakeMessage in _outgoingMessages)
            handshakeMessage.Dispose();

        _outgoingMessages.Clear();
    }

    /// <summary>
    /// The queue, stack, record dictionary and extensions holder are taken by reference, not
    /// copied, so this state and its predecessor work on the same instances. The predecessor
    /// becomes CurrentState.
    /// </summary>
    private void CopyFrom(HandshakeConnectionStateBase previousState)
    {
        _currentState = previousState;
        _outgoingMessages = previousState._outgoingMessages;
        _stateHistory = previousState._stateHistory;
        _record = previousState.Records;
        _finishedCount = previousState._finishedCount;
        _records = previousState._records;
        _logger = previousState.Logger;
        _extensions = previousState._extensions;
        SessionTickets = previousState.SessionTickets;
        _localCertificates = previousState.LocalCertificates;
        _remoteCertificates = previousState.RemoteCertificates;
        _queueOutgoingMessages = previousState._queueOutgoingMessages;
        _sessionId = previousState._sessionId;
        Settings = previousState.Settings;
    }

    /// <summary>
    /// Starts a chain with empty collections, queuing enabled, and no settings or session id.
    /// </summary>
    private void InitializeNew()
    {
        _outgoingMessages = new Queue<HandshakeMessage>();
        _currentState = MaybeFactory.None<ConnectionState>();
        _stateHistory = new Stack<ConnectionState>();
        _record = new Optional<ChannelStateBase>();
        _finishedCount = 0;
        _records = new Dictionary<HandshakeContext3, ChannelStateBase>();
        _extensions = new ExceptionHolder<PskTicketWithKeySchedule>();
        SessionTickets = Optional<SessionTicket>.Empty;
        _remoteCertificates = Optional<CertificateChain>.Empty;
        _localCertificates = Optional<CertificateChain>.Empty;
        _queueOutgoingMessages = true;
        _sessionId = null;
        Settings = null;
    }

    private HandshakeContext2 AccumulateTranscript(HandshakeContext2 transcriptHash)
    {
        // Folds the messages chosen by EnumerateOutgoingMessages into the same hash instance, in
        // queue order, and returns it. Running the enumeration to the end can also update
        // _finishedCount.
        return EnumerateOutgoingMessages().Aggregate(transcriptHash, (hash, message) =>
        {
            hash.Update(message.EncodedBytes);
            return hash;
        });
    }

    private void StoreRecord(ChannelStateBase record)
    {
        // Removing first is required because Dictionary.Add throws ArgumentException on a
        // duplicate key; this makes storing a replace.
        RemoveRecord(record.HandshakeState);
        _records.Add(record.HandshakeState, record);
    }
}
