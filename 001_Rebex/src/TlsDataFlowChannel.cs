/*
 * Runs a TLS channel's reads, writes and shutdown as messages handled one at a time by an actor
 * node, which passes send and receive requests on to separate send and receive dataflow nodes.
 * Public calls such as WriteAsync, ReadAsync and ShutdownAsync wrap their work in a visitable
 * step, post it to the actor node and usually await a ResultSource that the step or a later
 * AcceptVisitor callback completes. Received application data waits in pending buffers until
 * ReadAvailableBytes copies it into callers' buffers. Disposal runs in a fixed order: shutdown,
 * stop, cancel receives, complete or fault the nodes, await them, then release buffers, the
 * schedule and the pools.
 */
using Rebex;
using Rebex.Utils.Functional;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

internal partial class TlsDataFlowChannel : IVisitor, ChannelBase, IChannelReader, IChannelLifetime, IDisposable, IAsyncDisposable, IAsyncDisposableChannel, IMessageReceiver, ILayerProvider {
	/// <summary>
	/// Pairs the channel's own cancellation source with the source whose token a request observes;
	/// when the caller's token cannot be canceled, both refer to the same object, as
	/// LinkCancellation builds it.
	/// </summary>
	private readonly struct LinkedCancellation {
		public LinkedCancellation(CancellationTokenSource dataFlowCts, CancellationTokenSource linkedCts) {
			// Only the base source is checked; the linked source is stored without a check.
			if (dataFlowCts == null)
				throw new ArgumentNullException(nameof(dataFlowCts));

			LinkedSource = linkedCts;
			BaseSource = dataFlowCts;
		}

		public CancellationTokenSource BaseSource { get; }

		public CancellationTokenSource LinkedSource { get; }
	}

	/// <summary>
	/// A pooled actor step for one send through SendDataAsync; Initialize must run before RunAsync,
	/// and Reset hands the instance back to its pool when pooling is enabled.
	/// </summary>
	private class SendDataRequest : IAsyncStep, IVisitable {
		private TlsDataFlowChannel Channel;
		private RecordPayload Payload;
		/// <summary>
		/// Schedule to send under; when empty, the channel's current schedule is used.
		/// </summary>
		private Optional<ChannelStateBase> Schedule;
		/// <summary>
		/// Schedule to install on the channel after the send call returns; when empty, the current
		/// one is kept.
		/// </summary>
		private Optional<ChannelStateBase> NextSchedule;
		private bool IsShutdown;
		private ExecutionOptions<SendDataRequest> Owner;

		public Task AcceptVisitor(IVisitor visitor) => visitor.AcceptVisitor((IAsyncStep)this);

		public StepRole Role => StepRole.Send;

		public ResultSource<int> Completion { get; private set; }

		/// <summary>
		/// Failures are caught and put into Completion, not rethrown, so AcceptVisitor sees a
		/// normal return and does not call HandleErrorAsync for them.
		/// </summary>
		public async Task RunAsync() {
			try {
				try {
					Channel.ThrowIfDisposed();
					Channel.ThrowIfStopped();
					Optional<ChannelStateBase> schedule = Schedule.OrElse(Channel.ProtectedSchedule);
					await Channel.SendDataAsync(Payload, schedule, Completion, CancellationToken.None).ConfigureAwait(false);
					// This runs only if SendDataAsync did not throw, so a failed send leaves the
					// old schedule in place.
					Channel._Schedule = NextSchedule.OrElse(Channel._Schedule);
				} catch (Exception e) {
					Completion.TrySetException(e);
				}
			} finally {
				// A shutdown send marks the channel closed whether or not the send succeeded.
				if (IsShutdown)
					Channel._State.MarkClosed();
			}
		}

		public void Initialize(TlsDataFlowChannel channel, RecordPayload payload, Optional<ChannelStateBase> schedule, Optional<ChannelStateBase> nextSchedule, ResultSource<int> resultSource, bool isShutdown, ExecutionOptions<SendDataRequest> owner) {
			Channel = channel;
			Payload = payload;
			Schedule = schedule;
			NextSchedule = nextSchedule;
			Completion = resultSource;
			IsShutdown = isShutdown;
			Owner = owner;
		}

		/// <summary>
		/// Clears references so the pooled instance no longer holds the channel or payload;
		/// Completion is left as it is until the next Initialize replaces it. The pool return comes
		/// before Owner is cleared because Owner is the pool.
		/// </summary>
		public void Reset() {
			Channel = null;
			Payload = null;
			Schedule = null;
			NextSchedule = null;
			IsShutdown = false;
			if (ExtensionFlags2.PoolingEnabled && Owner != null)
				Owner.Return(this);
			Owner = null;
		}

		public CallOptions GetStatus() => CompletionStatus.Succeeded;
	}

	/// <summary>
	/// A pooled actor step for one read: it starts the read at once or, while another read is
	/// outstanding, queues the caller's buffer and result source for DrainReceiveQueueAsync.
	/// </summary>
	private class ReceiveDataRequest : IAsyncStep, IVisitable {
		private TlsDataFlowChannel Channel;
		private Segment<byte> Buffer;
		private CancellationToken CancellationToken;
		private TimeSpan Timeout;
		private ExecutionOptions<ReceiveDataRequest> Owner;

		public Task AcceptVisitor(IVisitor visitor) => visitor.AcceptVisitor((IAsyncStep)this);

		public StepRole Role => StepRole.Receive;

		public ResultSource<int> Completion { get; private set; }

		/// <summary>
		/// Unlike the send step, a failure here is both stored in Completion and rethrown, so
		/// AcceptVisitor also runs HandleErrorAsync, which invalidates the channel.
		/// </summary>
		public Task RunAsync() {
			Task task;
			try {
				Channel.ThrowIfDisposed();
				Channel.ThrowIfNotRunning();
				// _ReceivePending is set once a read has been handed to the receive node and stays
				// set until DrainReceiveQueueAsync clears it, so later reads wait in _ReceiveQueue
				// instead.
				if (Channel._ReceivePending) {
					var options = new SendOptions(Buffer, Completion, CancellationToken, Timeout);
					Channel._ReceiveQueue.Enqueue(options);
					// Only this step finishes now; the caller's task keeps waiting on Completion
					// until the queued read is served.
					task = CompletedTasks.Completed;
				} else {
					task = Channel.ProcessReceivedDataAsync(Buffer, Channel._Schedule, Completion, CancellationToken, Timeout);
				}
			} catch (Exception e) {
				Completion.TrySetException(e);
				throw;
			}

			return task;
		}

		public void Initialize(TlsDataFlowChannel channel, Segment<byte> buffer, CancellationToken cancellationToken, TimeSpan timeout, ResultSource<int> resultSource, ExecutionOptions<ReceiveDataRequest> owner) {
			Channel = channel;
			Buffer = buffer;
			CancellationToken = cancellationToken;
			Timeout = timeout;
			Completion = resultSource;
			Owner = owner;
		}

		public void Reset() {
			Channel = null;
			Buffer = Segment<byte>.Empty;
			CancellationToken = CancellationToken.None;
			Timeout = TimeSpan.Zero;
			if (ExtensionFlags2.PoolingEnabled && Owner != null)
				Owner.Return(this);
			Owner = null;
		}

		public CallOptions GetStatus() => CompletionStatus.Cancelled;
	}

	private const string ChannelTypeName = nameof(TlsDataFlowChannel);

	private const string ExceptionMessageSendAsyncCouldNotAcceptInput = "SendAsync - could not accept input.";
	private const string ExceptionMessageReceiveAsyncCouldNotAcceptInput = "ReceiveAsync - could not accept input.";

	/// <summary>
	/// Returned as the channel's Name.
	/// </summary>
	public const string VersionPrefix = "TlsDataFlowChannel (1.3): ";

	private const string ExceptionMessageSendFailedShouldNotBeEmpty =
		"Send operation failed. Data for handshake message/alert should not be empty.";

	/// <summary>
	/// Used by the ThrowIf helpers to wrap state errors in the channel's TLS exception type.
	/// </summary>
	private static readonly Func<Exception, Exception> s_taggedExceptionFunc = InternalTlsException.Wrap;
	/// <summary>
	/// Factories the buffered-flight and send-request pools use to create new instances.
	/// </summary>
	private static readonly Func<BufferedFlight> s_receiveDataRequestFunc = BufferedFlight.Create;
	private static readonly Func<SendRequest> s_sendDataRequestFunc = SendRequest.Create;

	/// <summary>
	/// Posted steps and results are handled by HandleActorMessageAsync through this node.
	/// </summary>
	private readonly CompletionSurrogateNode<AsyncResult<IVisitable>> _ActorNode;
	private readonly Func<Task> _MainTaskFactory;
	/// <summary>
	/// Acquired in the constructor and released only in GetPendingTaskAsync, just before the actor
	/// node is completed.
	/// </summary>
	private readonly AtomicLatch _ActorLatch;
	private readonly ChannelStateTracker _State;
	private readonly ILogSink _Log;
	private readonly ITargetNode<object> _ObjectNode;
	private readonly Func<DataRequestBase, CallOptions> _ProcessFunc;
	private readonly Func<ErrorFactory, CallOptions, Task> _DataFlowCompletedHandler;
	private readonly Func<AsyncResult<IVisitable>, CallOptions, Task> _ActorHandler;
	private readonly Queue<Segment<byte>> _PendingBuffers;
	private readonly ITargetNode<AsyncResult<BufferedFlight>> _ReceiveNode;
	/// <summary>
	/// Reads waiting for the outstanding read to finish, kept in arrival order.
	/// </summary>
	private readonly Queue<SendOptions> _ReceiveQueue;
	/// <summary>
	/// Requests handed to the send or receive node; the list is cleared when pending receives are
	/// canceled.
	/// </summary>
	private readonly List<DataRequest> _Handlers;
	private readonly ITargetNode<AsyncResult<SendRequest>> _SendNode;
	private readonly TimeoutOptions _Timeouts;
	private readonly int _ConnectionId;
	private readonly CancellationTokenSource _ReceiveCts;
	private readonly CancellationTokenSource _SendCts;
	/// <summary>
	/// Task of the most recent send, which ShutdownAsync awaits before it posts the close_notify
	/// alert.
	/// </summary>
	private readonly ValueHolder<Task> _LastSendTask;
	private bool _ReceivePending;
	private Optional<ChannelStateBase> _Schedule;
	/// <summary>
	/// _CurrentBuffer is the unread rest of the record being consumed, and _CurrentBufferOwner is
	/// the whole record, kept so the full segment can be released once the rest is empty.
	/// </summary>
	private Segment<byte> _CurrentBuffer;
	private Segment<byte> _CurrentBufferOwner;
	/// <summary>
	/// Starts at -1, so the first id NextRequestId issues is 0.
	/// </summary>
	private long _RequestId;
	/// <summary>
	/// Copied from the last received flight and passed on to each new receive flight.
	/// </summary>
	private bool _AwaitingInput;
	private readonly ExecutionOptions<SendDataRequest> _SendDataRequestPool;
	private readonly ExecutionOptions<ReceiveDataRequest> _ReceiveDataRequestPool;
	private readonly ExecutionOptions<BufferedFlight> _BufferedFlightPool;
	private readonly ExecutionOptions<SendRequest> _SendRequestPool;
	/// <summary>
	/// Send request most recently created by SendDataAsync; ProcessAsync cancels it instead of
	/// disposing the old schedule while handlers are registered.
	/// </summary>
	private SendRequest _CurrentSendRequest;
	private readonly string _ContextDisposedMessage = StringFormatter.Format(
		"TLS 1.3: Cannot access a disposed instance ({0}).", new object[] { typeof(TlsDataFlowChannel).FullName });

	public TlsDataFlowChannel(ChannelConfiguration tlsDataFlowChannelData) {
		if (tlsDataFlowChannelData == null)
			throw new ArgumentNullException(nameof(tlsDataFlowChannelData));

		_ConnectionId = tlsDataFlowChannelData.BufferSize;
		_State = new ChannelStateTracker();
		_ReceiveNode = tlsDataFlowChannelData.ReceiveNode;
		_SendNode = tlsDataFlowChannelData.SendNode;
		_ObjectNode = tlsDataFlowChannelData.LoggerNode;
		_Log = tlsDataFlowChannelData.Log;
		_ProcessFunc = tlsDataFlowChannelData.NetworkContextFactory;
		_DataFlowCompletedHandler = FuncUtils.ToTaskExceptionGuardFunc<ErrorFactory, CallOptions>(tlsDataFlowChannelData.DataFlowCompletedTaskFunc);
		_Timeouts = tlsDataFlowChannelData.ChannelSettings.Timeouts;
		_PendingBuffers = new Queue<Segment<byte>>();
		_CurrentBuffer = _CurrentBufferOwner = Segment<byte>.Empty;
		_MainTaskFactory = tlsDataFlowChannelData.GetDataFlowCompletedTaskFunc;
		_ActorLatch = new AtomicLatch();
		_ActorLatch.TryAcquire();
		_ActorHandler = HandleActorMessageAsync;

		// The third argument is a predicate over each result that is true for terminal results,
		// for final errors and for errors ErrorClassifier reports as fatal.
		DataFlowBlock<AsyncResult<IVisitable>, Unit> actorBlock = DataFlowBlockFactory.Create<AsyncResult<IVisitable>>(
			_ActorHandler, Defaults2.ActorNodeSettings,
			(result, options) => result.IsTerminal || result.Error.IsFinal || ErrorClassifier.IsFatal(result.Error));
		// OnActorFaultedAsync, passed here, sends a fault back into this node as an error result.
		_ActorNode = SurrogateNodeFactory.Create<AsyncResult<IVisitable>>(
			actorBlock, () => CompletedTasks.Completed, OnActorFaultedAsync, _ActorLatch);

		_RequestId = -1L;
		_Schedule = Optional<ChannelStateBase>.None;
		_ReceiveQueue = new Queue<SendOptions>();
		_Handlers = new List<DataRequest>();
		_ReceivePending = false;
		_LastSendTask = new ValueHolder<Task>(CompletedTasks.Completed);
		_AwaitingInput = false;
		// Steps and requests are taken from these pools, and their Reset hands them back.
		_SendDataRequestPool = new DelegatePool<SendDataRequest>(3, () => new SendDataRequest());
		_ReceiveDataRequestPool = new DelegatePool<ReceiveDataRequest>(3, () => new ReceiveDataRequest());
		_SendRequestPool = new DelegatePool<SendRequest>(3, s_sendDataRequestFunc);
		_BufferedFlightPool = new DelegatePool<BufferedFlight>(3, s_receiveDataRequestFunc);
		// Sends and receives have separate sources, so CancelPendingReceives can cancel receives
		// while sends stay live until ShutdownAsync cancels _SendCts.
		_SendCts = new CancellationTokenSource();
		_ReceiveCts = new CancellationTokenSource();
	}

	public int ConnectionId {
		get {
			ThrowIfDisposed();
			return _ConnectionId;
		}
	}

	public string Name {
		get {
			ThrowIfDisposed();
			return VersionPrefix;
		}
	}

	/// <summary>
	/// Each protected accessor throws once the channel is disposed, while the class's own code
	/// reads the private fields directly.
	/// </summary>
	protected ChannelStateTracker ChannelState {
		get {
			ThrowIfDisposed();
			return _State;
		}
	}

	protected ITargetNode<AsyncResult<IVisitable>> ProtectedActorNode {
		get {
			ThrowIfDisposed();
			return _ActorNode;
		}
	}

	protected ITargetNode<object> ProtectedObjectNode {
		get {
			ThrowIfDisposed();
			return _ObjectNode;
		}
	}

	protected Func<DataRequestBase, CallOptions> ProtectedProcessFunc {
		get {
			ThrowIfDisposed();
			return _ProcessFunc;
		}
	}

	protected Queue<Segment<byte>> ProtectedPendingBuffers {
		get {
			ThrowIfDisposed();
			return _PendingBuffers;
		}
	}

	protected ITargetNode<AsyncResult<BufferedFlight>> ProtectedReceiveNode {
		get {
			ThrowIfDisposed();
			return _ReceiveNode;
		}
	}

	protected ITargetNode<AsyncResult<SendRequest>> ProtectedSendNode {
		get {
			ThrowIfDisposed();
			return _SendNode;
		}
	}

	protected Func<Task> ProtectedMainTaskFactory {
		get {
			ThrowIfDisposed();
			return _MainTaskFactory;
		}
	}

	protected Optional<ChannelStateBase> ProtectedSchedule {
		get {
			ThrowIfDisposed();
			return _Schedule;
		}
	}

	/// <summary>
	/// Sends the bytes as a single application-data record and leaves the schedule unchanged; the
	/// task completes through the send's ResultSource.
	/// </summary>
	public virtual Task<int> WriteAsync(ArraySegment<byte> data) =>
		SendAsync(new RecordPayload(data, ContentType.ApplicationData),
			Optional<ChannelStateBase>.None, Optional<ChannelStateBase>.None, false);

	/// <summary>
	/// Only the first caller runs the shutdown, and other callers await ShutdownTask. The first
	/// caller waits for the last send, posts a step that sends a close_notify alert, then waits up
	/// to ReceiveTimeout. Errors are logged rather than thrown, and the finally completes the
	/// shutdown and cancels every send tied to _SendCts.
	/// </summary>
	public virtual async Task ShutdownAsync() {
		ThrowIfDisposed();

		if (!_State.TryBeginShutdown()) {
			await _State.ShutdownTask.ConfigureAwait(false);
			return;
		}

		try {
			try {
				_Log.Write(LogLevel.Verbose, "TLS", "TlsDataFlowChannel - awaiting last send task.");
				// The alert is posted only after the previous send's task has finished.
				await FuncUtils.WithTaskExceptionGuard(GetLastSendTask).ConfigureAwait(false);

				var receiveResult = new ResultSource<int>();
				await PostAsync(async () => await ReceiveLoopAsync(receiveResult).ConfigureAwait(false),
					receiveResult, HandshakeMode.AwaitResult).ConfigureAwait(false);

				// Waits at most ReceiveTimeout for ShutdownTask; the finally completes the
				// shutdown either way.
				await TaskExtensions2.WithTimeout2(_State.ShutdownTask, _Timeouts.ReceiveTimeout).ConfigureAwait(false);
			} catch (Exception e) {
				LogHelper.WriteFormat(_Log, LogLevel.Verbose, "TLS",
					"TlsDataFlowChannel - Exception while shutdown: {0}", new object[] { e });
			}
		} finally {
			_State.CompleteShutdown();
			_SendCts.Cancel();
		}
	}

	/// <summary>
	/// A zero-length buffer returns 0 at once without reaching the actor; any other read is queued
	/// with ConnectTimeout as its timeout.
	/// </summary>
	public virtual Task<int> ReadAsync(ArraySegment<byte> buffer) {
		ThrowIfDisposed();

		if (buffer.Count == 0)
			return CompletedTasks.Zero;

		return EnqueueReceiveAsync((Segment<byte>)buffer, HandshakeMode.AwaitResult, CancellationToken.None, _Timeouts.ConnectTimeout);
	}

	/// <summary>
	/// Blocks the calling thread until DisposeAsync finishes.
	/// </summary>
	public void Dispose() => DisposeAsync().AsTask().Wait();

	/// <summary>
	/// GetPendingTaskAsync runs the teardown and returns the disposal task; both the teardown and
	/// that task are awaited with ReceiveTimeout as the bound.
	/// </summary>
	public async ValueTask DisposeAsync() {
		Task pending = await TaskExtensions2.WithTimeout(GetPendingTaskAsync(), _Timeouts.ReceiveTimeout).ConfigureAwait(false);
		await TaskExtensions2.WithTimeout2(pending, _Timeouts.ReceiveTimeout).ConfigureAwait(false);
	}

	/// <summary>
	/// Handles a finished receive. An abort yields -1. Application data joins the pending buffers
	/// and is copied into the request's buffer, while an empty record restarts the read. Other
	/// record types finish the request with 1 or -1, or start a new read when the request has a
	/// target buffer.
	/// </summary>
	public virtual async Task AcceptVisitor(IFlight receivedMessage) {
		ThrowIfDisposed();
		ThrowIfNotStarted();

		if (receivedMessage == null)
			throw new ArgumentNullException(nameof(receivedMessage));

		if (receivedMessage.Flight.RequestType == DataRequestKind.Abort) {
			receivedMessage.Flight.PushValue(-1);
			return;
		}

		BufferedFlight flight = receivedMessage.Owner;
		// CreateReceiveNode carries this flag into the next receive flight.
		_AwaitingInput = flight.IsAwaitingInput;
		Exception error = null;
		try {
			_State.HasActivity = true;
			Segment<byte> payload = receivedMessage.LastPayload;
			int result = 0;

			if (receivedMessage.RecordType == ContentType.ApplicationData) {
				if (payload.IsEmpty) {
					_Log.Write(LogLevel.Verbose, "TLS", "TlsDataFlowChannel - Received empty application data.");
					// An empty application record gives no result; the same request is read again
					// with its own buffer, result source, token and timeout.
					await ProcessReceivedDataAsync(flight.Data, _Schedule, flight.Buffer, flight.CancellationToken, flight.Timeout).ConfigureAwait(false);
					return;
				}

				// The record is queued first so ReadAvailableBytes can serve it, and bytes the
				// request's buffer cannot hold stay for later reads. Example: with nothing
				// buffered before, a 100-byte record read into a 40-byte buffer gives 40 and
				// leaves 60 in _CurrentBuffer.
				EnqueueBuffer(payload);
				// When the request has no buffer, nothing has been read yet and data is
				// buffered, the result is 1 instead of the byte count.
				result = ShouldSkipRead(flight, result) ? 1 : ReadAvailableBytes(receivedMessage.Flight.Data);
				// Dispatch is called only on the application-data path, after the bytes have been
				// copied.
				flight.Dispatch();
			} else {
				result = GetFlightResult(flight);
				// A non-application record for a request with a target buffer leads to a new read
				// rather than a result.
				if (!HasNoData(flight)) {
					await ProcessReceivedDataAsync(flight.Data, _Schedule, flight.Buffer, flight.CancellationToken, flight.Timeout).ConfigureAwait(false);
					return;
				}
			}

			// Once this request has its value, queued reads are served in order by
			// DrainReceiveQueueAsync.
			flight.PushValue(result);
			await DrainReceiveQueueAsync().ConfigureAwait(false);
		} catch (Exception e) {
			error = e;
		}

		// Errors are handled outside the catch: HandleErrorAsync fails the flight's result source
		// and invalidates the channel.
		if (error != null)
			await HandleErrorAsync(error, flight.Buffer, null).ConfigureAwait(false);
	}

	/// <summary>
	/// Completes a send by pushing the message length into its request; a failure invalidates the
	/// channel and fails the request's result source.
	/// </summary>
	public virtual async Task AcceptVisitor(IProtocolPeer sendMessage) {
		ThrowIfDisposed();
		ThrowIfNotStarted();

		if (sendMessage == null)
			throw new ArgumentNullException(nameof(sendMessage));

		SendRequest request = sendMessage.Request;
		Exception error = null;
		try {
			_State.HasActivity = true;
			request.PushValue(sendMessage.Length);
		} catch (Exception e) {
			error = e;
		}

		if (error != null)
			await HandleErrorAsync(error, request.Buffer, null).ConfigureAwait(false);
	}

	/// <summary>
	/// Runs a posted step on the actor. A thrown error invalidates the channel and fails the step's
	/// Completion, and after the run the step is reset so pooled steps return to their pool.
	/// Exceptions from Reset are swallowed.
	/// </summary>
	public virtual async Task AcceptVisitor(IAsyncStep message) {
		ThrowIfDisposed();
		ThrowIfNotStarted();
		Exception error = null;

		if (message == null)
			throw new ArgumentNullException(nameof(message));

		try {
			await message.RunAsync().ConfigureAwait(false);
		} catch (Exception e) {
			error = e;
		}

		if (error != null) {
			await HandleErrorAsync(error, message.Completion, message.GetStatus()).ConfigureAwait(false);
			message.Completion.TrySetException(error);
		}

		try {
			message.Reset();
		} catch (Exception) {
		}
	}

	/// <summary>
	/// A shutdown send uses the shared ShutdownResult, so shutdown waiters see the alert's result,
	/// while other sends get a fresh source. The result task is recorded as the last send before
	/// posting, so ShutdownAsync waits for it. If setting up a shutdown send throws, the shutdown
	/// is completed so it does not stay begun.
	/// </summary>
	public virtual Task<int> SendAsync(RecordPayload payload, Optional<ChannelStateBase> schedule, Optional<ChannelStateBase> nextSchedule, bool isShutdown) {
		ThrowIfDisposed();
		ThrowIfStopped();

		bool failed = false;
		try {
			ResultSource<int> resultSource = isShutdown ? _State.ShutdownResult : new ResultSource<int>();
			_LastSendTask.Set(resultSource.Task);
			SendDataRequest request = _SendDataRequestPool.Get();
			request.Initialize(this, payload, schedule, nextSchedule, resultSource, isShutdown, _SendDataRequestPool);
			return PostAsync(request, resultSource, HandshakeMode.AwaitResult);
		} catch (Exception) {
			failed = true;
			throw;
		} finally {
			if (failed && isShutdown)
				_State.CompleteShutdown();
		}
	}

	public Task<int> SendAsync(RecordPayload payload, Optional<ChannelStateBase> schedule, Optional<ChannelStateBase> nextSchedule) =>
		SendAsync(payload, schedule, nextSchedule, false);

	public virtual Task<int> ReceiveAsync(HandshakeMode mode) => ReceiveAsync(mode, _Timeouts.ConnectTimeout);

	/// <summary>
	/// An empty target means ReadAvailableBytes copies nothing, so this request goes to the receive
	/// node unless it is queued behind another read or the channel is closed.
	/// </summary>
	public Task<int> ReceiveAsync(HandshakeMode mode, TimeSpan timeout) {
		ThrowIfDisposed();
		return EnqueueReceiveAsync(Segment<byte>.Empty, mode, CancellationToken.None, timeout);
	}

	/// <summary>
	/// On the actor, builds a handshake flight with the next request id, asks _ProcessFunc for its
	/// options, registers the flight as a handler and returns those options.
	/// </summary>
	public virtual async Task<CallOptions> GetResultAsync() {
		CallOptions result = null;
		ThrowIfDisposed();
		ThrowIfNotStarted();

		await PostAsync(async () => {
			HandshakeFlight request = CreateRequest();
			result = _ProcessFunc(request);
			await AddHandlerAsync(request).ConfigureAwait(false);
		}, HandshakeMode.AwaitResult).ConfigureAwait(false);

		return result;
	}

	/// <summary>
	/// Replaces the schedule on the actor without waiting. If a schedule is set and no handlers
	/// exist or no send is tracked, the old schedule is retained and disposed here; otherwise the
	/// current send request is canceled instead.
	/// </summary>
	public virtual Task ProcessAsync(Optional<ChannelStateBase> schedule) {
		return PostAsync(() => {
			if (_Schedule.HasValue) {
				if (_Handlers.Count == 0 || _CurrentSendRequest == null)
					_Schedule.GetValue().Retain().Dispose();
				else
					_CurrentSendRequest.Cancel();
			}

			_Schedule = schedule;
			return CompletedTasks.Completed;
		}, HandshakeMode.FireAndForget);
	}

	/// <summary>
	/// Reports how many received bytes are still unread: all pending buffers plus the rest of the
	/// current one. Example: pending records of 10 and 20 bytes with 5 left in the current buffer
	/// give 35.
	/// </summary>
	Task<int> ILayerProvider.GetLayerInfoAsync() {
		var resultSource = new ResultSource<int>();
		ThrowIfDisposed();

		return PostAsync(() => {
			ThrowIfDisposed();
			if (!HasBufferedData())
				resultSource.SetResult(0);
			else
				resultSource.SetResult(_PendingBuffers.Sum(buffer => buffer.Count) + _CurrentBuffer.Count);

			return CompletedTasks.Completed;
		}, resultSource, HandshakeMode.AwaitResult);
	}

	public string ChannelNameValue => ChannelTypeName;

	Hook<AsyncResult<IVisitable>> IVisitor.Outputs => _ActorNode;

	public ITargetNode<AsyncResult<IVisitable>> ActorNodeView {
		get {
			ThrowIfDisposed();
			return _ActorNode;
		}
	}

	/// <summary>
	/// Must be called once before sends and receives, and a second call throws. The state is marked
	/// running only after all three nodes have started.
	/// </summary>
	public virtual void StartNodes() {
		ThrowIfDisposed();

		if (!_State.TryStart())
			throw new InvalidOperationException("Could not start node. ");

		_ReceiveNode.Start();
		_SendNode.Start();
		_ObjectNode.Start();
		_State.MarkRunning();
	}

	public override string ToString() {
		ThrowIfDisposed();
		return StringFormatter.Format(
			"Name: {0} - ReceiveNode name: {1} - SendNode name: {2} - ConnectionId: {3} - RequestId {4}",
			new object[] { Name, NodeNames.GetName(_ReceiveNode), NodeNames.GetName(_SendNode), _ConnectionId, _RequestId });
	}

	/// <summary>
	/// Sends a close_notify alert through the send node. If sending is not allowed or the state
	/// latch is not locked, both the caller's source and the shared shutdown result are set to -1
	/// instead. A failure is set on both sources.
	/// </summary>
	protected async Task ReceiveLoopAsync(ResultSource<int> resultSource) {
		ResultSource<int> shutdownResult = _State.ShutdownResult;
		try {
			if (!_State.CanSend || !_State.Latch.IsLocked) {
				resultSource.TrySetResult(-1);
				shutdownResult.TrySetResult(-1);
				return;
			}

			// The handle is a failure result that carries the close_notify alert; its alert
			// becomes the record, and the handle itself is what the send node receives.
			AsyncResult<SendRequest> handle = CreateSendNodeHandle();
			SendRequest request = CreateSendNode(CreateAlertRecord(handle.Error.Alert), Optional<ChannelStateBase>.None, resultSource, CancellationToken.None);
			await PostSendRequestAsync(handle, request).ConfigureAwait(false);
		} catch (Exception e) {
			resultSource.TrySetException(e);
			shutdownResult.TrySetException(e);
		}
	}

	protected AsyncResult<SendRequest> CreateSendNodeHandle() =>
		DeferredExtensions.Failure<SendRequest>(new ErrorFactory(CreateCloseNotifyAlert()));

	/// <summary>
	/// Completes the nodes only if TryComplete succeeds; FaultChannel passes through the same gate,
	/// so only the first of the two calls has any effect.
	/// </summary>
	protected virtual void CompleteNodes() {
		ThrowIfDisposed();
		ThrowIfNotStarted();

		if (!_State.TryComplete())
			return;

		CompleteNode(_SendNode);
		CompleteNode(_ReceiveNode);
		CompleteNode(_ObjectNode);
	}

	protected virtual void FaultChannel(Exception exception) {
		ThrowIfDisposed();
		ThrowIfNotStarted();

		if (!_State.TryComplete())
			return;

		FaultNode(_ReceiveNode, exception);
		FaultNode(_SendNode, exception);
		FaultNode(_ObjectNode, exception);
	}

	protected virtual Task AddHandlerAsync(DataRequest request) {
		_Handlers.Add(request);
		return CompletedTasks.Completed;
	}

	/// <summary>
	/// List.Remove removes the first matching entry and does nothing if the request is not in the
	/// list.
	/// </summary>
	protected virtual Task RemoveHandlerAsync(DataRequest request) {
		_Handlers.Remove(request);
		return CompletedTasks.Completed;
	}

	/// <summary>
	/// Handshake flights carry a default segment and are tied to the receive cancellation source.
	/// </summary>
	protected virtual HandshakeFlight CreateRequest() =>
		new HandshakeFlight(default(Segment<byte>), _ConnectionId, NextRequestId(), _ReceiveCts);

	protected virtual void EnqueueBuffer(Segment<byte> buffer) => _PendingBuffers.Enqueue(buffer);

	/// <summary>
	/// Serves the read from buffered bytes first; only when nothing was copied does it create a
	/// receive flight, register it, send it to the receive node and set _ReceivePending. Example:
	/// with 30 bytes buffered and a 50-byte target, 30 is returned at once and no flight is
	/// created.
	/// </summary>
	protected virtual async Task ProcessReceivedDataAsync(Segment<byte> buffer, Optional<ChannelStateBase> schedule, ResultSource<int> resultSource, CancellationToken cancellationToken, TimeSpan timeout) {
		ThrowIfDisposed();
		ThrowIfNotRunning();

		int read = ReadAvailableBytes(buffer);
		if (read != 0) {
			resultSource.TrySetResult(read);
			return;
		}

		// A zero-length target on a channel that is no longer open throws the closed error instead
		// of waiting on the network.
		if (buffer.IsEmpty && !ChannelState.IsOpen)
			_State.ThrowIfClosed(s_taggedExceptionFunc);

		BufferedFlight flight = CreateReceiveNode(buffer, schedule, resultSource, cancellationToken, timeout);
		AsyncResult<BufferedFlight> result = DeferredExtensions.Success(flight);
		CallOptions options = _ProcessFunc(flight);

		// If the node refuses, this throws with the receive input message before anything has been
		// registered.
		if (!_ReceiveNode.Accepts(result, options))
			throw InternalTlsException.Wrap(new InvalidOperationException(ExceptionMessageReceiveAsyncCouldNotAcceptInput));

		await NoOpAsync(result, options).ConfigureAwait(false);
		await AddHandlerAsync(flight).ConfigureAwait(false);
		await _ReceiveNode.SendAsync(result, options).ConfigureAwait(false);

		_ReceivePending = true;
	}

	/// <summary>
	/// Runs disposal once, and later calls get the existing disposal task. Most steps are guarded
	/// or logged so that a failure does not stop the steps after them; an unguarded throw jumps to
	/// the catch, which faults the channel and skips the rest. The finally completes the disposal
	/// task.
	/// </summary>
	protected async Task<Task> GetPendingTaskAsync() {
		try {
			try {
				if (!_State.TryBeginDispose())
					return _State.DisposalTask;

				// CompleteNodes, FaultChannel and the actor's AcceptVisitor methods throw if the
				// channel never started, so it is started here first.
				if (!_State.IsStarted) {
					_Log.Write(LogLevel.Verbose, "TLS", "TlsDataFlowChannel - Start was not called.");
					StartNodes();
				}

				_Log.Write(LogLevel.Verbose, "TLS", "TlsDataFlowChannel - Shutting down.");
				await FuncUtils.WithTaskExceptionGuard(ShutdownAsync).ConfigureAwait(false);

				_Log.Write(LogLevel.Verbose, "TLS", "TlsDataFlowChannel - Stopping communication.");
				_State.BeginStop();

				_Log.Write(LogLevel.Verbose, "TLS", "TlsDataFlowChannel - Scheduling cancel.");
				await FuncUtils.WithTaskExceptionGuard(CancelPendingAsync).ConfigureAwait(false);

				_Log.Write(LogLevel.Verbose, "TLS", "TlsDataFlowChannel - Completing DataFlow.");
				// If InvalidateAsync recorded a fault, the nodes are faulted with it; otherwise
				// they are completed.
				_State.Fault.Match(FaultChannelGuarded, CompleteNodesGuarded);

				_Log.Write(LogLevel.Verbose, "TLS", "TlsDataFlowChannel - Awaiting DataFlow main task.");
				await FuncUtils.WithTaskExceptionGuard(_MainTaskFactory).ConfigureAwait(false);

				_Log.Write(LogLevel.Verbose, "TLS", "TlsDataFlowChannel - Completing actor node.");
				_ActorLatch.TryRelease();
				await FuncUtils.WithTaskExceptionGuard(_ActorNode.CompleteAsync).ConfigureAwait(false);

				_Log.Write(LogLevel.Verbose, "TLS", "TlsDataFlowChannel - Awaiting actor node.");
				await FuncUtils.WithTaskExceptionGuard(GetActorCompletion).ConfigureAwait(false);

				_Log.Write(LogLevel.Verbose, "TLS", "TlsDataFlowChannel - Releasing buffers.");
				// Buffers are released only after the actor node's completion has been awaited.
				ReleaseBuffers();

				_Log.Write(LogLevel.Verbose, "TLS", "TlsDataFlowChannel - Destroying schedule.");
				// A schedule that is still set is retained and disposed, in the same way
				// ProcessAsync treats an old schedule.
				_Schedule.Match(state => {
					state.Retain();
					state.Dispose();
				}, () => { });

				_Log.Write(LogLevel.Verbose, "TLS", "TlsDataFlowChannel - Destroying SelfStartReceiveMessage pool.");
				FuncUtils.WithExceptionGuard(DisposeReceiveDataRequestPool);

				_Log.Write(LogLevel.Verbose, "TLS", "TlsDataFlowChannel - Destroying SelfStartSendMessage pool.");
				FuncUtils.WithExceptionGuard(DisposeSendDataRequestPool);

				_Log.Write(LogLevel.Verbose, "TLS", "TlsDataFlowChannel - Destroying ReceiveDataRequest pool.");
				FuncUtils.WithExceptionGuard(DisposeBufferedFlightPool);

				_Log.Write(LogLevel.Verbose, "TLS", "TlsDataFlowChannel - Destroying SendDataRequest pool.");
				FuncUtils.WithExceptionGuard(DisposeSendRequestPool);
			} catch (Exception e) {
				LogHelper.WriteFormat(_Log, LogLevel.Verbose, "TLS",
					"TlsDataFlowChannel - Exception while disposing: {0}", new object[] { e });

				try {
					FaultChannel(e);
				} catch (Exception eh) {
					LogHelper.WriteFormat(_Log, LogLevel.Verbose, "TLS",
						"TlsDataFlowChannel - Exception while setting faulted: {0}", new object[] { eh });
				}
			}
		} finally {
			// CompleteDisposal runs only if the disposal task has not completed yet.
			if (!_State.DisposalTask.IsCompleted)
				_State.CompleteDisposal();
		}

		return _State.DisposalTask;
	}

	protected void ThrowIfDisposed() => _State.ThrowIfDisposed<TlsDataFlowChannel>(_ContextDisposedMessage);

	protected void ThrowIfNotStarted() => _State.ThrowIfNotStarted(s_taggedExceptionFunc);

	protected void ThrowIfStopped() => _State.ThrowIfStopped(s_taggedExceptionFunc);

	/// <summary>
	/// Buffered bytes can still be read after close, so the closed check is skipped while any
	/// remain.
	/// </summary>
	protected void ThrowIfNotRunning() {
		if (HasBufferedData())
			return;

		_State.ThrowIfClosed(s_taggedExceptionFunc);
	}

	/// <summary>
	/// Handles a failed result for a request, checking in order. A close_notify on a close request
	/// marks the channel closed and yields -1. Latch-releasing errors release the latch, and end of
	/// data yields 0. Close conditions on a read either reply with close_notify and yield 0 or
	/// serve queued reads. Any other error invalidates the channel. Unless an earlier branch
	/// returned, the request is then failed with the converted exception, even after a 0 was
	/// pushed.
	/// </summary>
	protected virtual async Task ProcessSendAsync(ErrorFactory error, DataRequest request, CallOptions options) {
		Exception processingError = null;
		try {
			LogHelper.WriteFormat(_Log, LogLevel.Verbose, "TLS",
				"TlsDataFlowChannel - An exception occurred: {0}", new object[] { error });

			Exception exception = ErrorClassifier.ToException(error, request);
			bool isCloseNotify = ErrorClassifier.IsCloseNotify(error);

			if (IsCloseRequest(request, isCloseNotify)) {
				_State.MarkClosed();
				request.PushValue(-1);
				return;
			}

			if (ErrorClassifier.ReleasesLatch(error))
				_State.Latch.TryRelease();

			if (ErrorClassifier.IsEndOfData(error)) {
				request.PushValue(0);
				return;
			}

			// The non-short-circuit | evaluates ShouldClose even when isCloseNotify is already
			// true.
			if (ErrorClassifier.ShouldClose(error, request) | isCloseNotify) {
				if (request.RequestType == DataRequestKind.Read) {
					if (isCloseNotify) {
						_State.BeginClose();
						var closeResult = new ResultSource<int>();
						// A close_notify reply is posted, without waiting, only when no shutdown
						// has begun yet.
						if (_State.TryBeginShutdown())
							await PostAsync(() => ReceiveLoopAsync(closeResult), closeResult, HandshakeMode.FireAndForget).ConfigureAwait(false);

						request.PushValue(0);
					} else {
						await DrainReceiveQueueAsync().ConfigureAwait(false);
					}
				}
			} else {
				await HandleErrorAsync(exception, request.Buffer, options).ConfigureAwait(false);
			}

			request.SetException(exception);
		} catch (Exception e) {
			processingError = e;
		}

		if (processingError != null) {
			await HandleErrorAsync(processingError, request.Buffer, null).ConfigureAwait(false);
			request.SetException(processingError);
		}
	}

	/// <summary>
	/// If the actor node refuses the message, the actor's fault or a new InvalidOperationException
	/// is wrapped, passed to the completion handler and thrown. Otherwise the message is posted,
	/// and AwaitResult waits for resultSource while any other mode returns 0 at once.
	/// </summary>
	protected virtual async Task<int> PostAsync(IVisitable message, ResultSource<int> resultSource, HandshakeMode mode) {
		AsyncResult<IVisitable> result = DeferredExtensions.Success<IVisitable>(message);

		if (!_ActorNode.Offer(result, CompletionStatus.Pending)) {
			Exception error = _ActorNode.InnerCompletion.IsFaulted
				? _ActorNode.InnerCompletion.Exception
				: new InvalidOperationException();

			InternalTlsException wrapped = InternalTlsException.Wrap(error);
			await _DataFlowCompletedHandler((ErrorFactory)(Exception)wrapped, CompletionStatus.Pending).ConfigureAwait(false);
			throw wrapped;
		}

		_ActorNode.Post(result, CompletionStatus.Pending);
		return await (mode == HandshakeMode.AwaitResult ? resultSource.Task : CompletedTasks.Zero).ConfigureAwait(false);
	}

	protected virtual Task<int> PostAsync(Func<Task> action, ResultSource<int> resultSource, HandshakeMode mode) =>
		PostAsync(new TaskFuncAdapter(action), resultSource, mode);

	/// <summary>
	/// The adapter's own Completion serves as the source that AwaitResult waits on.
	/// </summary>
	protected virtual Task<int> PostAsync(Func<Task> action, HandshakeMode mode) {
		var adapter = new TaskFuncAdapter(action);
		return PostAsync(adapter, adapter.Completion, mode);
	}

	/// <summary>
	/// An empty alert or handshake payload throws, while empty application data is not rejected
	/// here.
	/// </summary>
	protected virtual async Task SendDataAsync(RecordPayload sendDataInfo, Optional<ChannelStateBase> schedule, ResultSource<int> resultSource, CancellationToken cancellationToken) {
		ThrowIfDisposed();
		ThrowIfStopped();

		if (sendDataInfo == null)
			throw new ArgumentNullException(nameof(sendDataInfo));

		if (sendDataInfo.Payload.IsEmpty &&
		    (sendDataInfo.ContentType == ContentType.Alert || sendDataInfo.ContentType == ContentType.Handshake))
			throw new InternalTlsException(ExceptionMessageSendFailedShouldNotBeEmpty);

		SendRequest request = CreateSendNode(sendDataInfo, schedule, resultSource, cancellationToken);
		// Kept so ProcessAsync can cancel it and HandleActorMessageAsync can clear it once its
		// message is handled.
		_CurrentSendRequest = request;
		AsyncResult<SendRequest> result = DeferredExtensions.Success(request);
		await PostSendRequestAsync(result, request).ConfigureAwait(false);
	}

	/// <summary>
	/// Options come from _ProcessFunc; the request is registered as a handler only after the send
	/// node accepts it, and only then is it sent.
	/// </summary>
	protected async Task PostSendRequestAsync(AsyncResult<SendRequest> result, SendRequest request) {
		CallOptions options = _ProcessFunc(request);

		if (!_SendNode.Accepts(result, options))
			throw InternalTlsException.Wrap(new InvalidOperationException(ExceptionMessageSendAsyncCouldNotAcceptInput));

		await NoOpAsync(result, options).ConfigureAwait(false);
		await AddHandlerAsync(request).ConfigureAwait(false);
		await _SendNode.SendAsync(result, options).ConfigureAwait(false);
	}

	/// <summary>
	/// Each request gets the next id and a token tied to _SendCts, so the cancel at the end of
	/// ShutdownAsync reaches it.
	/// </summary>
	protected virtual SendRequest CreateSendNode(RecordPayload payload, Optional<ChannelStateBase> schedule, ResultSource<int> resultSource, CancellationToken cancellationToken) {
		long requestId = NextRequestId();
		LinkedCancellation cancellation = LinkCancellation(cancellationToken, _SendCts);
		SendRequest request = _SendRequestPool.Get();
		request.Initialize(payload, _ConnectionId, requestId, schedule, resultSource,
			cancellation.LinkedSource.Token, cancellation.BaseSource, _Timeouts.SendTimeoutMs, _SendRequestPool);
		return request;
	}

	/// <summary>
	/// Dispatches a successful actor message by letting it visit this channel, which picks the
	/// matching AcceptVisitor overload; errors invalidate the channel and are rethrown wrapped.
	/// </summary>
	protected virtual async Task SendNodeDataAsync(IVisitable message, CallOptions options) {
		Exception error = null;
		try {
			try {
				await message.AcceptVisitor(this).ConfigureAwait(false);
			} catch (Exception e) {
				error = e;
			}
		} finally {
			options.GetDepth();
		}

		if (error != null) {
			await HandleErrorAsync(error, null, null).ConfigureAwait(false);
			throw InternalTlsException.Wrap(error);
		}
	}

	/// <summary>
	/// Copies buffered bytes into the target across as many records as needed, until the target is
	/// full or no bytes remain, and returns the count. Example: a 50-byte target with queued
	/// records of 30 and 40 bytes copies 30 and then 20, returns 50 and leaves 20 in
	/// _CurrentBuffer. An empty target returns 0.
	/// </summary>
	protected virtual int ReadAvailableBytes(Segment<byte> buffer) {
		int total = 0;
		Segment<byte> target = buffer;

		while (!target.IsEmpty && HasBufferedData()) {
			if (_CurrentBuffer.IsEmpty)
				_CurrentBuffer = _CurrentBufferOwner = _PendingBuffers.Dequeue();

			int count = Math.Min(target.Count, _CurrentBuffer.Count);
			Segment<byte> chunk = _CurrentBuffer.Slice(0, count);
			chunk.CopyTo(target);
			total += count;
			target = target.Skip(count);
			_CurrentBuffer = _CurrentBuffer.Skip(count);

			// A record is released through SecureMemory as soon as its last byte has been copied.
			if (_CurrentBuffer.IsEmpty) {
				SecureMemory.Release(_CurrentBufferOwner);
				_CurrentBufferOwner = Segment<byte>.Empty;
			}
		}

		return total;
	}

	/// <summary>
	/// Ids grow by one for each send, receive or handshake request: 0, 1, 2 and so on.
	/// </summary>
	protected virtual long NextRequestId() {
		_RequestId = _RequestId + 1L;
		return _RequestId;
	}

	/// <summary>
	/// Like CreateSendNode but tied to _ReceiveCts, so CancelPendingReceives reaches it; the
	/// timeout is passed in whole milliseconds, so 1500.7 ms becomes 1500.
	/// </summary>
	protected virtual BufferedFlight CreateReceiveNode(Segment<byte> buffer, Optional<ChannelStateBase> schedule, ResultSource<int> resultSource, CancellationToken cancellationToken, TimeSpan timeout) {
		long requestId = NextRequestId();
		LinkedCancellation cancellation = LinkCancellation(cancellationToken, _ReceiveCts);
		BufferedFlight flight = _BufferedFlightPool.Get();
		flight.Initialize(buffer, _ConnectionId, requestId, schedule, resultSource,
			cancellation.LinkedSource.Token, cancellation.BaseSource, (int)timeout.TotalMilliseconds, _AwaitingInput, _BufferedFlightPool);
		return flight;
	}

	private bool ShouldSkipRead(DataRequestBase request, int count) {
		if (request.HasData || count != 0)
			return false;

		return HasBufferedData();
	}

	private static int GetFlightResult(BufferedFlight flight) {
		if (!flight.HasPendingData)
			return -1;

		return 1;
	}

	private async Task OnActorFaultedAsync(Exception exception) {
		await _ActorNode.SendAsync((AsyncResult<IVisitable>)ErrorFactory.Create((Optional<Exception>)exception), CompletionStatus.Pending).ConfigureAwait(false);
	}

	/// <summary>
	/// Actor handler for every posted result. A result whose options are not ready and whose
	/// request is already complete is dropped. Failures go to ProcessSendAsync and successes are
	/// visited. Errors from either path invalidate the channel and fail the request.
	/// </summary>
	private async Task HandleActorMessageAsync(AsyncResult<IVisitable> result, CallOptions options) {
		DataRequest request = options.Request as DataRequest;
		Exception error = null;

		try {
			try {
				if (!options.IsReady && request.Completion.IsCompleted)
					return;

				if (result.IsFailure)
					await ProcessSendAsync(result.Error, request, options).ConfigureAwait(false);
				else
					await SendNodeDataAsync(result.Value, options).ConfigureAwait(false);
			} catch (Exception e) {
				error = e;
			}
		} finally {
			// The current send request is cleared once its own message is handled, so
			// ProcessAsync does not cancel a finished request.
			if (_CurrentSendRequest != null && _CurrentSendRequest.Id == request.Id)
				_CurrentSendRequest = null;
		}

		try {
			if (error != null) {
				await HandleErrorAsync(error, request.Buffer, null).ConfigureAwait(false);
				request.SetException(error);
			}
		} finally {
			// Only sources other than the channel's two shared sources are disposed here.
			if (IsLinkedSource(request.CancellationSource))
				request.CancellationSource.Dispose();
		}
	}

	private static bool IsCloseRequest(DataRequestBase request, bool isCloseNotify) {
		if (isCloseNotify)
			return request.RequestType == DataRequestKind.Close;

		return false;
	}

	private static Task NoOpAsync(object result, CallOptions options) => CompletedTasks.Completed;

	/// <summary>
	/// Without a cancelable caller token, the channel's source serves as both; otherwise a new
	/// source linked to both tokens is created.
	/// </summary>
	private static LinkedCancellation LinkCancellation(CancellationToken cancellationToken, CancellationTokenSource source) {
		CancellationTokenSource linked = source;
		if (cancellationToken.CanBeCanceled)
			linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, source.Token);

		return new LinkedCancellation(source, linked);
	}

	/// <summary>
	/// Runs CancelPendingReceives on the actor and waits for it to finish.
	/// </summary>
	private async Task CancelPendingAsync() {
		await PostAsync(CancelPendingCore, HandshakeMode.AwaitResult).ConfigureAwait(false);
	}

	/// <summary>
	/// Stops the channel and cancels pending receives, logging any error; the finally records the
	/// exception as the channel's fault and completes the shutdown even if that step failed. A
	/// Tls13DowngradeAlert skips the completion handler, and any other exception is reported with
	/// the given options or with Pending.
	/// </summary>
	private async Task InvalidateAsync(Exception exception, CallOptions options) {
		try {
			try {
				_State.BeginStop();
				CancelPendingReceives();
			} catch (Exception e) {
				LogHelper.WriteFormat(_Log, LogLevel.Verbose, "TLS",
					"TlsDataFlowChannel - Exception while invalidating channel: {0}", new object[] { e });
			}
		} finally {
			// The recorded fault makes disposal fault the nodes instead of completing them.
			_State.Fault = (Optional<Exception>)exception;
			_State.CompleteShutdown();
		}

		if (exception is Tls13DowngradeAlert)
			return;

		await _DataFlowCompletedHandler((ErrorFactory)exception, options ?? CompletionStatus.Pending).ConfigureAwait(false);
	}

	private static void FaultNode(IDataFlowNode node, Exception exception) =>
		FuncUtils.WithExceptionGuard(() => node.Fault(exception));

	private static void CompleteNode(IDataFlowNode node) => FuncUtils.WithExceptionGuard(node.Complete);

	/// <summary>
	/// Logs and converts the error, invalidates the channel, and fails resultSource with the
	/// converted exception; if the conversion throws, the original exception is set instead.
	/// </summary>
	private async Task HandleErrorAsync(Exception exception, ResultSource<int> resultSource, CallOptions options = null) {
		Exception error = exception;
		try {
			LogHelper.WriteFormat(_Log, LogLevel.Verbose, "TLS",
				"TlsDataFlowChannel - An exception occurred: {0}", new object[] { exception });
			error = InternalTlsException.Convert(exception);
			await InvalidateAsync(exception, options).ConfigureAwait(false);
		} finally {
			if (resultSource != null)
				resultSource.TrySetException(error);
		}
	}

	/// <summary>
	/// Cancels each queued read's result and cancels _ReceiveCts for reads already at the receive
	/// node, then empties the queue and the handler list; the queue is cleared only after each
	/// entry has been canceled.
	/// </summary>
	private void CancelPendingReceives() {
		EnumerableExtensions.ForEach(_ReceiveQueue, options => options.Counter.TrySetCanceled());
		_ReceiveCts.Cancel();
		_ReceiveQueue.Clear();
		_Handlers.Clear();
	}

	/// <summary>
	/// Clears _ReceivePending, then serves queued reads in order until one has to wait at the
	/// receive node, which sets the flag again, or the queue is empty. Reads already completed, for
	/// example canceled ones, are skipped. Example: if queue A, B, C has A served from buffers and
	/// B sent to the node, C stays queued. An error fails the read being served and invalidates the
	/// channel.
	/// </summary>
	private async Task DrainReceiveQueueAsync() {
		ResultSource<int> current = null;
		Exception error = null;
		try {
			_ReceivePending = false;
			while (!_ReceivePending && _ReceiveQueue.Count != 0) {
				SendOptions options = _ReceiveQueue.Dequeue();
				current = options.Counter;
				if (current.Task.IsCompleted)
					continue;

				await ProcessReceivedDataAsync(options.Payload, _Schedule, options.Counter, options.Token, options.Timeout).ConfigureAwait(false);
			}
		} catch (Exception e) {
			error = e;
		}

		if (error != null)
			await HandleErrorAsync(error, current, null).ConfigureAwait(false);
	}

	private static bool HasNoData(DataRequestBase request) => !request.HasData;

	/// <summary>
	/// Every read goes through a pooled ReceiveDataRequest posted to the actor, and the caller
	/// waits on a fresh result source.
	/// </summary>
	private Task<int> EnqueueReceiveAsync(Segment<byte> buffer, HandshakeMode mode, CancellationToken cancellationToken, TimeSpan timeout) {
		var resultSource = new ResultSource<int>();
		ReceiveDataRequest request = _ReceiveDataRequestPool.Get();
		request.Initialize(this, buffer, cancellationToken, timeout, resultSource, _ReceiveDataRequestPool);
		return PostAsync(request, resultSource, mode);
	}

	private bool HasBufferedData() {
		if (_CurrentBuffer.IsEmpty)
			return _PendingBuffers.Count > 0;

		return true;
	}

	/// <summary>
	/// Releases the record being read and every record still queued.
	/// </summary>
	private void ReleaseBuffers() {
		SecureMemory.Release(_CurrentBufferOwner);
		while (_PendingBuffers.Count > 0)
			SecureMemory.Release(_PendingBuffers.Dequeue());
	}

	private static Alert CreateCloseNotifyAlert() => new Alert(AlertLevel2.Warning, AlertDescription3.CloseNotify);

	/// <summary>
	/// True for any source other than _ReceiveCts and _SendCts.
	/// </summary>
	private bool IsLinkedSource(CancellationTokenSource source) {
		if (source != _ReceiveCts)
			return source != _SendCts;

		return false;
	}

	/// <summary>
	/// Each SendAsync replaces the stored task, so this returns the latest send at the time of the
	/// call.
	/// </summary>
	private Task GetLastSendTask() => _LastSendTask.Value;

	private void FaultChannelGuarded(Exception exception) => FuncUtils.WithExceptionGuard(() => FaultChannel(exception));

	private void CompleteNodesGuarded() => FuncUtils.WithExceptionGuard(CompleteNodes);

	private Task GetActorCompletion() => _ActorNode.InnerCompletion;

	private void DisposeReceiveDataRequestPool() => _ReceiveDataRequestPool.Dispose();

	private void DisposeSendDataRequestPool() => _SendDataRequestPool.Dispose();

	private void DisposeBufferedFlightPool() => _BufferedFlightPool.Dispose();

	private void DisposeSendRequestPool() => _SendRequestPool.Dispose();

	/// <summary>
	/// Task-returning form of CancelPendingReceives, so it can be posted to the actor as an action.
	/// </summary>
	private Task CancelPendingCore() {
		CancelPendingReceives();
		return CompletedTasks.Completed;
	}
}
