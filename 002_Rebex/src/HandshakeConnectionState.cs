/*
 * Implements one state of a TLS handshake state machine as an abstract base class. Each public
 * HandleMessage overload checks for disposal and null, then calls the matching protected virtual
 * DispatchMessage overload inside an exception guard. The base DispatchMessage overloads reject
 * their message with an alert, so a derived state overrides only the messages it accepts. A state
 * built from a predecessor shares that predecessor's message queue, state stack, stage dictionary
 * and fragment list by reference, so the whole chain of states works on one set of collections.
 * ProcessMessage feeds real messages into the hash service and, while recording is on, queues
 * them; setting HashService later replays the queued messages into the new hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Rebex.Security.Certificates;
using Rebex.Utils.Functional;

/// <summary>Handshake state of connection.</summary>
internal abstract class HandshakeConnectionState : IHandshakeMessage,
	IDisposable, IEquatable<HandshakeConnectionState>
{
	/// <summary>
	/// Format string for the illegal-parameter alert in CheckMessageExtensions; {0} receives the
	/// type name of the first duplicated extension.
	/// </summary>
	private const String errMultipleExtSuffix =
		"Unexpected number of extensions {0}. Expected 1 instance.";

	/// <summary>
	/// Set once in the constructor and never changed; the constructor rejects the enum's default
	/// value.
	/// </summary>
	private readonly ReadPhase _endPointRole;

	/// <summary>
	/// Used by the DispatchMessage overloads to build successor states, which get this instance as
	/// their predecessor.
	/// </summary>
	private readonly IHandshakeFactory _handshakeConnectionStateFactory;
	private readonly IMessageSerializer _messageSerializer;

	/// <summary>
	/// Together with _tlsVersion this is the whole identity used by Equals and GetHashCode.
	/// </summary>
	private readonly HandshakeMessageType _handshakeConnectionState;
	private bool _disposed;
	/// <summary>
	/// Counts hashed messages whose header type is AlertDescription2.CertificateRevoked; once it
	/// reaches 2, ProcessMessage stops updating the hash. CopyStateFrom copies the value, so each
	/// state in a chain keeps its own count from then on.
	/// </summary>
	private Int32 _handshakeCount;
	private Optional<IHashService> _hashService;
	/// <summary>
	/// Shared by reference along a chain of states; PushConnectionState adds to it and Children
	/// exposes it.
	/// </summary>
	private Stack<IHandshakeMessage> _handshakeConnectionStateStack;
	/// <summary>
	/// Backing field of Payload; a value set here is also filed in _handshakeMessageExtensions
	/// under its Role.
	/// </summary>
	private Optional<HandshakeStateBase> _handshakeTracker;
	private ILogWriter2 _logCategory;
	/// <summary>
	/// Shared by reference along a chain; holds messages in arrival order, pseudo-messages
	/// included, and is exposed through Extensions.
	/// </summary>
	private Queue<HandshakeMessage2> _unwrittenMessages;
	/// <summary>
	/// The predecessor passed to CopyStateFrom, or None for a state that starts a new chain;
	/// exposed as Parent.
	/// </summary>
	private Optional<IHandshakeMessage> _currentHandshakeConnectionState;
	/// <summary>
	/// Exposed as Length; the Length setter succeeds only while this holds -1.
	/// </summary>
	private Int64 _tlsVersion;
	/// <summary>
	/// Holds at most one state per stage; its entries are disposed by Flush and Dispose, and
	/// removed without disposal by ReadAsync.
	/// </summary>
	private IDictionary<KeyScheduleStage, HandshakeStateBase> _handshakeMessageExtensions;
	private ThreadSafeList<PskTicketWithKeySchedule> _privateKeyResults;
	private Optional<PskSessionTicket> _supportedGroups;
	private Optional<CertificateChain> _remoteCertificateChain;
	private Optional<CertificateChain> _serverCertificateChain;
	/// <summary>
	/// While true, ProcessMessage queues every message; ValidateRenegotiation sets it to false and
	/// nothing in this class sets it back to true.
	/// </summary>
	private Boolean _addNonApplicationKeyMessagesToUnwrittenMessages;
	/// <summary>
	/// Cached summary; BuildConnectionSummary fills it, ConnectionSummary returns it once set, and
	/// successors inherit it.
	/// </summary>
	private ServerSessionData _essentials;
	/// <summary>
	/// May be null; ProtocolSettings then falls back to ResourceBundle.Instance, and Dispose skips
	/// it.
	/// </summary>
	private HandshakeOptions _thrower;

	/// <summary>
	/// Builds a successor state: role, hash service and Length are taken from the given state, and
	/// the private constructor then links to it and shares its collections.
	/// </summary>
	protected HandshakeConnectionState(
		IHandshakeFactory handshakeConnectionStateFactory,
		IMessageSerializer messageSerializer,
		HandshakeConnectionState handshakeConnectionStateBase,
		HandshakeMessageType handshakeConnectionState) : this(
		handshakeConnectionStateFactory, messageSerializer, handshakeConnectionStateBase.Role,
		handshakeConnectionState, handshakeConnectionStateBase.HashService,
		handshakeConnectionStateBase.Length,
		handshakeConnectionStateBase)
	{
	}

	/// <summary>
	/// Checks the arguments and stores the fixed values before choosing between copying a
	/// predecessor and creating fresh state.
	/// </summary>
	private HandshakeConnectionState(
		IHandshakeFactory handshakeConnectionStateFactory,
		IMessageSerializer messageSerializer,
		ReadPhase endPointRole,
		HandshakeMessageType handshakeConnectionState,
		Optional<IHashService> hashService,
		Int64 tlsVersion,
		Optional<HandshakeConnectionState> _)
	{
		if (handshakeConnectionStateFactory == null)
			throw new ArgumentNullException(nameof(handshakeConnectionStateFactory));
		if (messageSerializer == null)
			throw new ArgumentNullException(nameof(messageSerializer));
		// The argument exceptions for the two enums carry only a name as their message, not a
		// parameter name.
		if (endPointRole == default(ReadPhase))
			throw new ArgumentException(nameof(endPointRole));
		if (handshakeConnectionState == default(HandshakeMessageType))
			throw new ArgumentException("state");
		if (hashService == null)
			throw new ArgumentNullException(nameof(hashService));

		_handshakeConnectionStateFactory = handshakeConnectionStateFactory;

		_endPointRole = endPointRole;
		_handshakeConnectionState = handshakeConnectionState;
		_hashService = hashService;
		_tlsVersion = tlsVersion;
		_messageSerializer = messageSerializer;

		// Runs CopyStateFrom when a predecessor is present and InitializeState otherwise; one of
		// them must run before any member touches the collections, which are unset until then.
		_.Match(CopyStateFrom, InitializeState);
	}

	/// <summary>
	/// Starts a new chain: with no predecessor, InitializeState creates empty collections.
	/// </summary>
	protected HandshakeConnectionState(
		IHandshakeFactory handshakeConnectionStateFactory,
		IMessageSerializer messageSerializer,
		ReadPhase endPointRole,
		HandshakeMessageType handshakeConnectionState,
		Int64 tlsVersion,
		Optional<IHashService> hashService) : this(
		handshakeConnectionStateFactory, messageSerializer, endPointRole,
		handshakeConnectionState, hashService, tlsVersion,
		Optional<HandshakeConnectionState>.None)
	{
	}

	public Optional<IHashService> HashService
	{
		get
		{
			ThrowIfDisposed();

			return _hashService;
		}
		protected set
		{
			ThrowIfDisposed();

			// Select applies AggregateMessageHashes to the contained service, replaying queued
			// messages into it. With a queue of ClientHello then ServerHello, the new hash is
			// updated with both payloads in that order; a None value stays None and nothing is
			// replayed.
			_hashService = OptionalExtensions.Select(value, AggregateMessageHashes);
		}
	}

	public ILogWriter2 Logger
	{
		get
		{
			ThrowIfDisposed();

			// A null logger falls back to FlowModeValues.Default, so readers always receive a
			// writer.
			return _logCategory ?? FlowModeValues.Default;
		}
		internal set
		{
			ThrowIfDisposed();

			_logCategory = value;
		}
	}

	public ThreadSafeList<PskTicketWithKeySchedule> Fragments
	{
		get
		{
			ThrowIfDisposed();

			// Returns the shared live list, so additions made through one state are visible to
			// every state in the chain.
			return _privateKeyResults;
		}
	}

	public HandshakeOptions ConnectionOptions
	{
		get
		{
			ThrowIfDisposed();

			return _thrower;
		}
		set
		{
			ThrowIfDisposed();

			_thrower = value;
		}
	}

	protected IHandshakeFactory HandshakeConnectionStateFactory
	{
		get
		{
			ThrowIfDisposed();

			return _handshakeConnectionStateFactory;
		}
	}

	protected Boolean IsOptionsLocked
	{
		get
		{
			ThrowIfDisposed();

			// Reads UseTls13Compatibility from the options object, so ConnectionOptions must be
			// set before this is read.
			return _thrower.UseTls13Compatibility;
		}
	}

	/// <summary>
	/// Every HandleMessage overload follows this pattern. ArgumentNullException and
	/// ObjectDisposedException are thrown before the guard, so they still reach the caller, while
	/// anything thrown inside DispatchMessage becomes an internal-error alert result.
	/// </summary>
	public TlsResult<StateTransition> HandleMessage(ClientStartHandshakePseudoMessage message)
	{
		ThrowIfDisposed();

		if (message == null)
			throw new ArgumentNullException(nameof(message));

		// Overload resolution on the static message type picks the DispatchMessage to run, so a
		// derived state accepts a message by overriding that overload.
		return FuncUtils.WithExceptionGuard<TlsResult<StateTransition>>(
			() => DispatchMessage(message),
			exception => TlsAlert.InternalErrorAlert(exception));
	}

	public TlsResult<StateTransition> HandleMessage(ServerDisconnectedPseudoMessage message)
	{
		ThrowIfDisposed();

		if (message == null)
			throw new ArgumentNullException(nameof(message));

		return FuncUtils.WithExceptionGuard<TlsResult<StateTransition>>(
			() => DispatchMessage(message),
			exception => TlsAlert.InternalErrorAlert(exception));
	}

	public TlsResult<StateTransition> HandleMessage(KeyUpdateMessage message)
	{
		ThrowIfDisposed();

		if (message == null)
			throw new ArgumentNullException(nameof(message));

		return FuncUtils.WithExceptionGuard<TlsResult<StateTransition>>(
			() => DispatchMessage(message),
			exception => TlsAlert.InternalErrorAlert(exception));
	}

	public TlsResult<StateTransition> HandleMessage(CertificateRequestMessage2 message)
	{
		ThrowIfDisposed();

		if (message == null)
			throw new ArgumentNullException(nameof(message));

		return FuncUtils.WithExceptionGuard<TlsResult<StateTransition>>(
			() => DispatchMessage(message),
			exception => TlsAlert.InternalErrorAlert(exception));
	}

	public TlsResult<StateTransition> HandleMessage(CertificateMessage message)
	{
		ThrowIfDisposed();

		if (message == null)
			throw new ArgumentNullException(nameof(message));

		return FuncUtils.WithExceptionGuard<TlsResult<StateTransition>>(
			() => DispatchMessage(message),
			exception => TlsAlert.InternalErrorAlert(exception));
	}

	public TlsResult<StateTransition> HandleMessage(CertificateVerifyMessage message)
	{
		ThrowIfDisposed();

		if (message == null)
			throw new ArgumentNullException(nameof(message));

		return FuncUtils.WithExceptionGuard<TlsResult<StateTransition>>(
			() => DispatchMessage(message),
			exception => TlsAlert.InternalErrorAlert(exception));
	}

	public TlsResult<StateTransition> HandleMessage(ServerHelloMessage message)
	{
		ThrowIfDisposed();

		if (message == null)
			throw new ArgumentNullException(nameof(message));

		return FuncUtils.WithExceptionGuard<TlsResult<StateTransition>>(
			() => DispatchMessage(message),
			exception => TlsAlert.InternalErrorAlert(exception));
	}

	public TlsResult<StateTransition> HandleMessage(EncryptedExtensionsMessage message)
	{
		ThrowIfDisposed();

		if (message == null)
			throw new ArgumentNullException(nameof(message));

		return FuncUtils.WithExceptionGuard<TlsResult<StateTransition>>(
			() => DispatchMessage(message),
			exception => TlsAlert.InternalErrorAlert(exception));
	}

	public TlsResult<StateTransition> HandleMessage(FinishedMessage message)
	{
		ThrowIfDisposed();

		if (message == null)
			throw new ArgumentNullException(nameof(message));

		return FuncUtils.WithExceptionGuard<TlsResult<StateTransition>>(
			() => DispatchMessage(message),
			exception => TlsAlert.InternalErrorAlert(exception));
	}

	public TlsResult<StateTransition> HandleMessage(ClientHelloMessage3 message)
	{
		ThrowIfDisposed();

		if (message == null)
			throw new ArgumentNullException(nameof(message));

		return FuncUtils.WithExceptionGuard<TlsResult<StateTransition>>(
			() => DispatchMessage(message),
			exception => TlsAlert.InternalErrorAlert(exception));
	}

	public TlsResult<StateTransition> HandleMessage(ClientHelloMessage2 message)
	{
		ThrowIfDisposed();

		if (message == null)
			throw new ArgumentNullException(nameof(message));

		return FuncUtils.WithExceptionGuard<TlsResult<StateTransition>>(
			() => DispatchMessage(message),
			exception => TlsAlert.InternalErrorAlert(exception));
	}

	public TlsResult<StateTransition> HandleMessage(EndOfEarlyDataMessage message)
	{
		ThrowIfDisposed();

		if (message == null)
			throw new ArgumentNullException(nameof(message));

		return FuncUtils.WithExceptionGuard<TlsResult<StateTransition>>(
			() => DispatchMessage(message),
			exception => TlsAlert.InternalErrorAlert(exception));
	}

	public TlsResult<StateTransition> HandleMessage(ClientDisconnectedPseudoMessage message)
	{
		ThrowIfDisposed();

		if (message == null)
			throw new ArgumentNullException(nameof(message));

		return FuncUtils.WithExceptionGuard<TlsResult<StateTransition>>(
			() => DispatchMessage(message),
			exception => TlsAlert.InternalErrorAlert(exception));
	}

	public TlsResult<StateTransition> HandleMessage(ServerStartHandshakePseudoMessage message)
	{
		ThrowIfDisposed();

		if (message == null)
			throw new ArgumentNullException(nameof(message));

		return FuncUtils.WithExceptionGuard<TlsResult<StateTransition>>(
			() => DispatchMessage(message),
			exception => TlsAlert.InternalErrorAlert(exception));
	}

	public TlsResult<StateTransition> HandleMessage(EntryNewStatePseudoMessage message)
	{
		ThrowIfDisposed();

		if (message == null)
			throw new ArgumentNullException(nameof(message));

		return FuncUtils.WithExceptionGuard<TlsResult<StateTransition>>(
			() => DispatchMessage(message),
			exception => TlsAlert.InternalErrorAlert(exception));
	}

	public TlsResult<StateTransition> HandleMessage(InitKeyUpdatePseudoMessage message)
	{
		ThrowIfDisposed();

		if (message == null)
			throw new ArgumentNullException(nameof(message));

		return FuncUtils.WithExceptionGuard<TlsResult<StateTransition>>(
			() => DispatchMessage(message),
			exception => TlsAlert.InternalErrorAlert(exception));
	}

	/// <summary>
	/// Looks up the stored state for the stage without removing it and returns None when the stage
	/// has no entry.
	/// </summary>
	public virtual Optional<HandshakeStateBase> Read(KeyScheduleStage stage)
	{
		ThrowIfDisposed();

		return DictionaryExtensions.GetOptional(_handshakeMessageExtensions, stage);
	}

	/// <summary>
	/// Returns the stored state and removes it from the dictionary without disposing it; removing a
	/// missing stage has no effect.
	/// </summary>
	public virtual Optional<HandshakeStateBase> ReadAsync(KeyScheduleStage stage)
	{
		ThrowIfDisposed();

		var state = Read(stage);
		_handshakeMessageExtensions.Remove(stage);
		return state;
	}

	/// <summary>
	/// Disposes every stored state and empties the shared dictionary, which affects all states in
	/// the chain. The new empty Payload files nothing because Match takes the no-op branch.
	/// </summary>
	public void Flush()
	{
		ThrowIfDisposed();

		EnumerableExtensions.ForEach(_handshakeMessageExtensions, keyValuePair => keyValuePair.Value.Dispose());
		_handshakeMessageExtensions.Clear();
		Payload = new Optional<HandshakeStateBase>();
	}

	/// <summary>Disposes of internal objects and properties made for this connection state.</summary>
	public void Dispose()
	{
		// Repeated calls return at once, so Dispose(true) runs at most once.
		if (_disposed)
			return;

		// A failure in Dispose(true) is logged rather than rethrown, and the finally block marks
		// the object disposed either way, so later member calls throw.
		try
		{
			Dispose(true);
		}
		catch(Exception e)
		{
			// Logs at ErrorInternal level in the TLS category with the exception as the only
			// format argument.
			LogWriter.Write(_logCategory ?? FlowModeValues.Default, LogLevel.ErrorInternal, "TLS",
				"HandshakeConnectionState - Exception while disposing: {0}", new Object[1] { (Object)e });
		}
		finally
		{
			_logCategory = null;
			_disposed = true;
		}
	}

	/// <inheritdoc />
	public Boolean Equals(HandshakeConnectionState other)
	{
		ThrowIfDisposed();

		// Two distinct instances are equal when MessageType and Length match; role, collections
		// and certificates are not compared.
		if (other == null) return false;
		if ((Object) this == (Object) other) return true;
		if (_handshakeConnectionState != other._handshakeConnectionState) return false;

		return _tlsVersion == other._tlsVersion;
	}

	public Optional<HandshakeStateBase> Payload
	{
		get
		{
			ThrowIfDisposed();

			return _handshakeTracker;
		}
		protected set
		{
			ThrowIfDisposed();

			// Setting a state replaces any entry for its Role in the shared dictionary through
			// StorePayloadState; setting None leaves the dictionary unchanged.
			_handshakeTracker = value;
			_handshakeTracker.Match(StorePayloadState, () => { });
		}
	}

	public Int64 Length
	{
		get
		{
			ThrowIfDisposed();

			return _tlsVersion;
		}
		protected set
		{
			ThrowIfDisposed();

			// Length can move only from -1 to a non-negative value: from -1, setting 5 succeeds,
			// and a later attempt to set 7 throws InvalidOperationException.
			if (_tlsVersion != -1L)
				throw new InvalidOperationException();
			if (value < 0L)
				throw new ArgumentException(nameof(value));

			_tlsVersion = value;
		}
	}

	public IEnumerable<IHandshakeMessage> Children
	{
		get
		{
			ThrowIfDisposed();

			// Returns the live stack, so enumeration starts with the most recently pushed state.
			return _handshakeConnectionStateStack;
		}
	}

	public Optional<IHandshakeMessage> Parent
	{
		get
		{
			ThrowIfDisposed();

			return _currentHandshakeConnectionState;
		}
	}

	public IEnumerable<HandshakeMessage2> Extensions
	{
		get
		{
			ThrowIfDisposed();

			// Returns the live queue rather than a snapshot; it changes as messages are processed
			// or cleared.
			return _unwrittenMessages;
		}
	}

	public ReadPhase Role
	{
		get
		{
			ThrowIfDisposed();

			return _endPointRole;
		}
	}

	public HandshakeMessageType MessageType
	{
		get
		{
			ThrowIfDisposed();

			return _handshakeConnectionState;
		}
	}

	public IMessageSerializer MessageSerializer
	{
		get
		{
			ThrowIfDisposed();

			return _messageSerializer;
		}
	}

	public Optional<PskSessionTicket> SessionInfo
	{
		get
		{
			ThrowIfDisposed();

			return _supportedGroups;
		}
		set
		{
			ThrowIfDisposed();

			_supportedGroups = value;
		}
	}

	public Optional<CertificateChain> PeerCertificateChain
	{
		get
		{
			ThrowIfDisposed();

			return _remoteCertificateChain;
		}
		protected set
		{
			ThrowIfDisposed();

			_remoteCertificateChain = value;
		}
	}

	public Optional<CertificateChain> LocalCertificateChain
	{
		get
		{
			ThrowIfDisposed();

			return _serverCertificateChain;
		}
		protected set
		{
			ThrowIfDisposed();

			_serverCertificateChain = value;
		}
	}

	public ServerSessionData ConnectionSummary
	{
		get
		{
			ThrowIfDisposed();

			// The first read builds and caches the summary; later reads return that same object.
			if (_essentials != null)
				return _essentials;

			return BuildConnectionSummary();
		}
	}

	public virtual IEnumerable<TMessage> GetMessagesOfType<TMessage>()
		where TMessage : HandshakeMessage2
	{
		ThrowIfDisposed();

		// OfType is lazy, so the queue is read when the result is enumerated, not when this
		// returns.
		return _unwrittenMessages.OfType<TMessage>();
	}

	public virtual Optional<TMessage> GetSingleMessageOfType<TMessage>()
		where TMessage : HandshakeMessage2
	{
		ThrowIfDisposed();

		// SingleOrDefault throws InvalidOperationException when the queue holds more than one
		// message of the type; with none, the default null is converted to the Optional return
		// type.
		return _unwrittenMessages.OfType<TMessage>().SingleOrDefault();
	}

	/// <inheritdoc />
	public override Boolean Equals(Object obj)
	{
		ThrowIfDisposed();

		// Requires the exact same runtime type before the field comparison, so two states of
		// different derived types are never equal.
		if (ReferenceEquals(obj, null)) return false;
		if ((Object) this == obj) return true;
		if (obj.GetType() != GetType()) return false;

		return Equals((HandshakeConnectionState) obj);
	}

	/// <inheritdoc />
	public override Int32 GetHashCode()
	{
		unchecked
		{
			const Int32 hashingPrimeNumber = 397;

			// The enum value is multiplied by 397 and XORed with the hash of Length; unchecked
			// lets the product wrap. With type value 2 and Length 0, the result is 794 ^ 0 = 794.
			return ((Int32) _handshakeConnectionState * hashingPrimeNumber) ^
					_tlsVersion.GetHashCode();
		}
	}

	/// <inheritdoc />
	public override String ToString()
	{
		ThrowIfDisposed();

		return StringFormatter.Format(
			"StateId: {0}", new Object[] { _handshakeConnectionState });
	}

	public virtual TlsResult<HandshakeMessage2> ProcessMessage(HandshakeMessage2 handshakeMessage)
	{
		if (handshakeMessage == null)
			throw new ArgumentNullException(nameof(handshakeMessage));

		// Pseudo-messages are never hashed, and real messages are hashed only until two
		// CertificateRevoked-type headers have been counted. After the second one, later messages
		// skip the hash but can still be queued.
		if (!handshakeMessage.IsPseudoMessage && !IsHandshakeCountEqualsTwo())
		{
			// With no hash service the update is skipped, but counting still happens.
			_hashService.Match(hashService => hashService.Update(handshakeMessage.Data), () => { });

			if (handshakeMessage.Header.Type == AlertDescription2.CertificateRevoked)
				_handshakeCount++;
		}

		// Queued whenever recording is on, pseudo-messages included, so the queue can hold more
		// than the hash has seen.
		if (_addNonApplicationKeyMessagesToUnwrittenMessages)
			_unwrittenMessages.Enqueue(handshakeMessage);

		// Returns the same instance, converted into a success result.
		return handshakeMessage;
	}

	/// <summary>
	/// Overwrites the given message's Payload with the serializer output and returns that same
	/// instance; the argument is not checked for null.
	/// </summary>
	public virtual TlsResult<HandshakeMessage2> SerializeMessage(HandshakeMessage2 handshakeMessage)
	{
		handshakeMessage.Payload = MessageSerializer.Serialize(handshakeMessage);

		return handshakeMessage;
	}

	protected virtual void ThrowIfDisposed()
	{
		if (_disposed)
			ExceptionHelper.ThrowDisposed(GetType());
	}

	protected virtual TlsResult<Boolean> ValidateRenegotiation()
	{
		// Under either role and flag pairing, recording of messages stops and the result is true;
		// otherwise it returns false and recording continues.
		if ((Role == ReadPhase.Header && FeatureFlags3.DisableExtensions) ||
			(Role == ReadPhase.Body && FeatureFlags3.EnableSni))
		{
			_addNonApplicationKeyMessagesToUnwrittenMessages = false;
			return true;
		}

		return false;
	}

	protected virtual TlsResult<StateTransition> DispatchMessage(ClientDisconnectedPseudoMessage message)
	{
		// Stays in this state when it is already a ServerKeyExchange state; otherwise the factory
		// creates a ServerKeyExchange state linked to this one, using ProtocolSettings.
		return MessageType == HandshakeMessageType.ServerKeyExchange
			? new StateTransition(this)
			: new StateTransition(HandshakeConnectionStateFactory.CreateState(this,
				HandshakeMessageType.ServerKeyExchange, ProtocolSettings));
	}

	/// <summary>
	/// Real handshake messages that a state does not override are rejected with an
	/// unexpected-message alert naming the header type.
	/// </summary>
	protected virtual TlsResult<StateTransition> DispatchMessage(CertificateRequestMessage2 message) =>
		TlsAlert.UnexpectedMessageAlert(TlsValueHelpers.GetHandshakeTypeName(message.Header.Type));

	protected virtual TlsResult<StateTransition> DispatchMessage(CertificateMessage message) =>
		TlsAlert.UnexpectedMessageAlert(TlsValueHelpers.GetHandshakeTypeName(message.Header.Type));

	protected virtual TlsResult<StateTransition> DispatchMessage(CertificateVerifyMessage message) =>
		TlsAlert.UnexpectedMessageAlert(TlsValueHelpers.GetHandshakeTypeName(message.Header.Type));

	protected virtual TlsResult<StateTransition> DispatchMessage(ServerHelloMessage message) =>
		TlsAlert.UnexpectedMessageAlert(TlsValueHelpers.GetHandshakeTypeName(message.Header.Type));

	protected virtual TlsResult<StateTransition> DispatchMessage(FinishedMessage message) =>
		TlsAlert.UnexpectedMessageAlert(TlsValueHelpers.GetHandshakeTypeName(message.Header.Type));

	protected virtual TlsResult<StateTransition> DispatchMessage(ClientHelloMessage3 message) =>
		TlsAlert.UnexpectedMessageAlert(TlsValueHelpers.GetHandshakeTypeName(message.Header.Type));

	protected virtual TlsResult<StateTransition> DispatchMessage(ClientHelloMessage2 message) =>
		TlsAlert.UnexpectedMessageAlert(TlsValueHelpers.GetHandshakeTypeName(message.Header.Type));

	protected virtual TlsResult<StateTransition> DispatchMessage(EndOfEarlyDataMessage message) =>
		TlsAlert.UnexpectedMessageAlert(TlsValueHelpers.GetHandshakeTypeName(message.Header.Type));

	/// <summary>
	/// Pseudo-messages that a state does not override produce an internal-error alert with no
	/// exception attached.
	/// </summary>
	protected virtual TlsResult<StateTransition> DispatchMessage(ClientStartHandshakePseudoMessage message) =>
		TlsAlert.InternalErrorAlert(Optional<Exception>.None);

	protected virtual TlsResult<StateTransition> DispatchMessage(KeyUpdateMessage message) =>
		TlsAlert.UnexpectedMessageAlert(TlsValueHelpers.GetHandshakeTypeName(message.Header.Type));

	protected virtual TlsResult<StateTransition> DispatchMessage(ServerStartHandshakePseudoMessage message) =>
		TlsAlert.InternalErrorAlert(Optional<Exception>.None);

	protected virtual TlsResult<StateTransition> DispatchMessage(EncryptedExtensionsMessage message) =>
		TlsAlert.UnexpectedMessageAlert(TlsValueHelpers.GetHandshakeTypeName(message.Header.Type));

	protected virtual TlsResult<StateTransition> DispatchMessage(ServerDisconnectedPseudoMessage message) =>
		TlsAlert.InternalErrorAlert(Optional<Exception>.None);

	protected virtual TlsResult<StateTransition> DispatchMessage(InitKeyUpdatePseudoMessage message) =>
		TlsAlert.InternalErrorAlert(Optional<Exception>.None);

	protected virtual TlsResult<StateTransition> DispatchMessage(EntryNewStatePseudoMessage message)
	{
		// Pushes this state onto the shared stack first; only if that succeeds does it return the
		// transition carried by the message, or a transition back to this state when the message
		// carries none.
		return ResultMonadExtensions.SelectManyWithResult(
			PushConnectionState(this),
			unit => message.NewState.Match<TlsResult<StateTransition>>(
				transition => ResultMonadExtensions.WrapResult(transition),
				() => new StateTransition(this)),
			(unit, transition) => transition);
	}

	protected TlsResult<Unit> CheckMessageExtensions(
		DataBuffer<Extension> requestedExtensions,
		DataBuffer<Extension> receivedExtensions)
	{
		// Runs two checks in order: a duplicated type gives an illegal-parameter alert, then a
		// type not offered in the request gives an unsupported-extension alert. Received [A, B, A]
		// fails on A; received [A, C] against requested [A, B] fails on C; an empty received list
		// passes.
		var extensionGroups =
			receivedExtensions.GroupBy(extension => extension.Type).ToArray();

		if (extensionGroups.Any(group => group.Count() > 1))
		{
			// GroupBy keeps groups in order of first appearance, so the alert names the
			// earliest-seen duplicated type.
			var duplicatedGroup = extensionGroups.First(group => group.Count() > 1);

			return TlsAlert.IllegalParameterAlert("HandshakeConnectionStateBase/CheckMessageExtensions - " +
				StringFormatter.Format(errMultipleExtSuffix,
					new Object[] { TlsValueHelpers.GetExtensionTypeName(duplicatedGroup.Key) }));
		}

		// Except yields the distinct received types missing from the request, in order of first
		// appearance.
		var undefinedExtensionTypes = receivedExtensions.Select(extension => extension.Type)
			.Except(requestedExtensions.Select(extension => extension.Type)).ToArray();

		if (undefinedExtensionTypes.Any())
			return TlsAlert.UnsupportedExtensionAlert(
				TlsValueHelpers.GetExtensionTypeName(undefinedExtensionTypes.First()));

		return Unit.Value;
	}

	protected ResourceBundle ProtocolSettings
	{
		get
		{
			// Without options, the shared ResourceBundle.Instance is used.
			if (_thrower != null)
				return _thrower.ReceiveBuffer;

			return ResourceBundle.Instance;
		}
	}

	protected virtual TlsResult<Unit> PushConnectionState(IHandshakeMessage connectionState)
	{
		if (connectionState == null)
			throw new ArgumentNullException(nameof(connectionState));

		// The stack is shared, so the push is visible through Children on every state in the
		// chain.
		_handshakeConnectionStateStack.Push(connectionState);

		return Unit.Value;
	}

	/// <summary>Cleanup program objects.</summary>
	protected virtual void Dispose(Boolean disposing)
	{
		// Only the disposing path releases anything; a false argument does nothing.
		if (!disposing)
		{
			return;
		}

		// These objects come from the predecessor by reference through CopyStateFrom, so disposing
		// them here disposes the same instances other states in the chain hold.
		if (_hashService.HasValue)
			_hashService.Unwrap().Dispose();
		if (_remoteCertificateChain.HasValue)
			_remoteCertificateChain.Unwrap().Dispose();
		if (_serverCertificateChain.HasValue)
			_serverCertificateChain.Unwrap().Dispose();

		// Disposes the stored states and queued messages, then empties the shared collections and
		// resets Parent to None.
		ClearHandshakeMessageExtensions();
		ClearUnwrittenMessages();
		ClearHandshakeConnectionStateStack();
		_thrower?.Dispose();
	}

	protected virtual TlsResult<Boolean> ValidateHandshake()
	{
		if ((Role == ReadPhase.Header && FeatureFlags3.DisableExtensions) ||
			(Role == ReadPhase.Body && FeatureFlags3.EnableSni))
		{
			// The summary must be built before the queue is cleared, because
			// BuildConnectionSummary reads ClientHelloMessage2 or
			// ServerStartHandshakePseudoMessage from that queue.
			BuildConnectionSummary();
			ClearUnwrittenMessages();
			ClearHandshakeConnectionStateStack();

			// Under the same condition as above, ValidateRenegotiation switches recording off and
			// returns true.
			return ValidateRenegotiation();
		}

		return false;
	}

	protected IEnumerable<HandshakeMessage2> EnumerateMessages()
	{
		// Lazily yields the non-pseudo queued messages and stops after the second
		// CertificateRevoked-type header, which is itself yielded when it is a real message. For
		// queue [M1, F, M2, F, M3] it yields M1, F, M2, F and never reaches M3.
		Int32 finishedCount = 0;

		foreach (var handshakeMessage in Extensions)
		{
			if (!handshakeMessage.IsPseudoMessage)
				yield return handshakeMessage;

			if (handshakeMessage.Header.Type == AlertDescription2.CertificateRevoked)
				finishedCount++;

			if (finishedCount == 2)
				yield break;
		}

		// Reached only when the whole queue is read without hitting a count of 2; the count found
		// then becomes _handshakeCount.
		_handshakeCount = finishedCount;
	}

	private ServerSessionData BuildConnectionSummary()
	{
		// The Header role takes the peer chain and the ServerName extension of the last
		// ClientHelloMessage2; any other role takes server names from the single
		// ServerStartHandshakePseudoMessage.
		var isHeaderRole = Role == ReadPhase.Header;
		var peerCertificateChain = isHeaderRole
			? OptionalExtensions.Select(PeerCertificateChain, chain => chain.Clone())
			: Optional<CertificateChain>.None;
		var serverNames = DataBuffer<ServerNameExtension>.Empty;

		if (isHeaderRole)
		{
			// Last throws when no ClientHelloMessage2 is queued, and SingleOrDefault throws when
			// that hello has more than one ServerName extension.
			var serverNameExtension = GetMessagesOfType<ClientHelloMessage2>().Last()
				.FindExtensions(ExtensionType.ServerName).SingleOrDefault();

			if (serverNameExtension != null)
				serverNames = serverNameExtension.As<ServerNameExtension2>().Entries;
		}
		else
		{
			// Unwrap requires exactly one ServerStartHandshakePseudoMessage in the queue.
			var serverName = GetSingleMessageOfType<ServerStartHandshakePseudoMessage>().Unwrap().ServerName;

			if (serverName.HasValue)
				serverNames = serverName.Unwrap().Entries;
		}

		// Unwrap requires a hash service, so the summary cannot be built while HashService is
		// None.
		var hashAlgorithmId = _hashService.Unwrap().AlgorithmId;
		// The local chain is passed as its Clone() for every role; the peer chain is included only
		// for the Header role.
		var certificates = new CertificatePair(
			OptionalExtensions.Select(LocalCertificateChain, chain => chain.Clone()), peerCertificateChain);

		// Cached so that ConnectionSummary and successor states reuse this object.
		_essentials = new ServerSessionData(Length, Role, certificates, serverNames, hashAlgorithmId, SessionInfo);
		return _essentials;
	}

	Boolean IsHandshakeCountEqualsTwo() =>
		_handshakeCount == 2;

	void ClearHandshakeMessageExtensions()
	{
		// Each stored state is disposed through the value its Share() returns before the
		// dictionary is emptied.
		foreach (var keyValuePair in _handshakeMessageExtensions)
			keyValuePair.Value.Share().Dispose();

		_handshakeMessageExtensions.Clear();
	}

	void ClearHandshakeConnectionStateStack()
	{
		_handshakeConnectionStateStack.Clear();
		// Clearing the stack also drops the link to the predecessor.
		_currentHandshakeConnectionState = Optional<IHandshakeMessage>.None;
	}

	void ClearUnwrittenMessages()
	{
		// Every queued message is disposed before the queue is emptied.
		foreach (var handshakeMessage in _unwrittenMessages)
			handshakeMessage.Dispose();

		_unwrittenMessages.Clear();
	}

	/// <summary>Copies all properties from the given handshake connection state.</summary>
	/// <param name="handshakeConnectionState">The sender of this call.</param>
	void CopyStateFrom(HandshakeConnectionState handshakeConnectionState)
	{
		// The collection fields are reference types, so after this assignment both states read and
		// change the same queue, stack, dictionary and list; the int counter and flag are copied
		// by value.
		_currentHandshakeConnectionState = handshakeConnectionState;
		_unwrittenMessages = handshakeConnectionState._unwrittenMessages;
		_handshakeConnectionStateStack = handshakeConnectionState._handshakeConnectionStateStack;
		_handshakeTracker = handshakeConnectionState.Payload;
		_handshakeCount = handshakeConnectionState._handshakeCount;
		_handshakeMessageExtensions = handshakeConnectionState._handshakeMessageExtensions;
		_logCategory = handshakeConnectionState.Logger;
		_privateKeyResults = handshakeConnectionState._privateKeyResults;
		// SessionInfo and ConnectionOptions go through their setters, which add only the disposal
		// check.
		SessionInfo = handshakeConnectionState.SessionInfo;
		_remoteCertificateChain = handshakeConnectionState.PeerCertificateChain;
		_serverCertificateChain = handshakeConnectionState.LocalCertificateChain;
		_addNonApplicationKeyMessagesToUnwrittenMessages = handshakeConnectionState._addNonApplicationKeyMessagesToUnwrittenMessages;
		_essentials = handshakeConnectionState._essentials;
		ConnectionOptions = handshakeConnectionState.ConnectionOptions;
	}

	void InitializeState()
	{
		// Gives a new chain empty collections, no parent, no certificates, no summary and no
		// options.
		_unwrittenMessages = new Queue<HandshakeMessage2>();
		_currentHandshakeConnectionState = Optional<IHandshakeMessage>.None;
		_handshakeConnectionStateStack = new Stack<IHandshakeMessage>();
		_handshakeTracker = new Optional<HandshakeStateBase>();
		_handshakeCount = 0;
		_handshakeMessageExtensions = new Dictionary<KeyScheduleStage, HandshakeStateBase>();
		_privateKeyResults = new ThreadSafeList<PskTicketWithKeySchedule>();
		SessionInfo = Optional<PskSessionTicket>.None;
		_serverCertificateChain = Optional<CertificateChain>.None;
		_remoteCertificateChain = Optional<CertificateChain>.None;
		// Recording starts on, so every processed message is queued until ValidateRenegotiation
		// turns it off.
		_addNonApplicationKeyMessagesToUnwrittenMessages = true;
		_essentials = null;
		ConnectionOptions = null;
	}

	IHashService AggregateMessageHashes(IHashService hashService)
	{
		// Feeds each message from EnumerateMessages into the same hash instance in order and
		// returns that instance.
		return EnumerateMessages().Aggregate(hashService, (aggregate, handshakeMessage) =>
		{
			aggregate.Update(handshakeMessage.Data);
			return aggregate;
		});
	}

	void StorePayloadState(HandshakeStateBase state)
	{
		// Removes any earlier entry for the same Role without disposing it, so the following Add
		// does not throw for a duplicate key.
		ReadAsync(state.Role);
		_handshakeMessageExtensions.Add(state.Role, state);
	}
}
