/*
 * Runs the TLS 1.3 application-data channel as a single actor. Reads, writes, flushes, schedule
 * changes and status queries are wrapped as handlers and posted to `inputNode`, then run one at a
 * time through `HandleActorMessageAsync` and `ProcessReceiveAsync`, which call back into the
 * `Visit*` methods. Record sends leave through `outboundNode` as `SendOperation`s, and reads leave
 * through `inboundNode` as `PendingMessageBuffer`s. Received application data is queued in
 * `pendingBuffers` and copied into callers' buffers by `CopyToBuffer`. Any failure goes through
 * `FailAsync`, which invalidates the flow and reports the alert. `GetLastSendAsync` tears
 * everything down in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.Utils.Functional;

partial class TlsDataFlowChannel :
	ChannelNode,
	IChannel,
	IAsyncReaderWriter,
	IAsyncReader,
	IDisposable,
	IAsyncDisposable,
	IAsyncWriter,
	ITimedReader,
	IJob
{
	private const string ChannelName = "TlsDataFlowChannel";
	private const string SendRejectedMessage = "SendAsync - could not accept input.";
	private const string ReceiveRejectedMessage = "ReceiveAsync - could not accept input.";
	private readonly string disposedMessage = $"TLS 1.3: Cannot access a disposed instance ({typeof(TlsDataFlowChannel).FullName}).";
	public const string LogPrefix2 = "TlsDataFlowChannel (1.3): ";
	private const string EmptyHandshakeDataMessage = "Send operation failed. Data for handshake message/alert should not be empty.";
	/// <summary>
	/// The three static delegates are assigned once in the static constructor and shared by all
	/// instances.
	/// </summary>
	private static readonly Func<Exception, Exception> ExceptionWrapper;
	private static readonly Func<PendingMessageBuffer> ReceiveOperationFactory;
	private static readonly Func<SendOperation> SendOperationFactory;
	/// <summary>
	/// Actor node: every handler posted by `SendPacketAsync` passes `FilterReceive` and then runs
	/// in `HandleActorMessageAsync`. `ToResilient` ties it to `actorFlag` and routes node faults to
	/// `OnActorFaultAsync`.
	/// </summary>
	private readonly CompletionGuardNode<TlsResult<IHandshakeHandler>> inputNode;
	private readonly Func<Task> mainTaskFunc;
	/// <summary>
	/// Acquired in the constructor and released only during shutdown, just before `inputNode` is
	/// completed.
	/// </summary>
	private readonly AtomicFlag actorFlag;
	private readonly DataFlowBlock dataFlow;
	private readonly ILogWriter2 logger;
	private readonly ChannelSource<object> controlNode;
	private readonly Func<AsyncState2, IFlowContext> resultFactory;
	private readonly Func<TlsAlert, IFlowContext, Task> errorHandler;
	private readonly Func<TlsResult<IHandshakeHandler>, IFlowContext, Task> actorHandler;
	/// <summary>
	/// Received application data that no reader has taken yet, in arrival order. `sendBuffer` is
	/// the partly consumed head slice, and `sendBufferOwner` is the whole buffer it came from,
	/// which gets released once the slice is used up.
	/// </summary>
	private readonly Queue<DataBuffer<byte>> pendingBuffers;
	private readonly ChannelSource<TlsResult<PendingMessageBuffer>> inboundNode;
	/// <summary>
	/// Read requests that arrived while `sendPending` was set. `DrainSendQueueAsync` replays them
	/// later.
	/// </summary>
	private readonly Queue<TimedSendOperation> sendQueue;
	/// <summary>
	/// Requests registered through `LinkTarget`. The list is cleared by `CancelPendingSends`, and
	/// `UpdateScheduleAsync` checks its count.
	/// </summary>
	private readonly List<DataRequest> activeRequests;
	private readonly ChannelSource<TlsResult<SendOperation>> outboundNode;
	private readonly TimeoutSettings timeouts;
	private readonly int connectionId;
	private readonly CancellationTokenSource dataFlowCts;
	private readonly CancellationTokenSource stopCts;
	/// <summary>
	/// Holds the completion task of the latest `SendDataAsync` call, so that `FlushAsync` can wait
	/// for it before sending close_notify.
	/// </summary>
	private readonly ValueHolder<Task> lastSendTask;
	/// <summary>
	/// Set once a read has been offered to `inboundNode`, and cleared when `DrainSendQueueAsync`
	/// starts. While it is set, `SendDataRequest` queues new reads instead of posting them.
	/// </summary>
	private bool sendPending;
	/// <summary>
	/// Current handshake state used for new records. It is replaced by `UpdateScheduleAsync` and
	/// `ReceiveDataRequest`, and shared and disposed on shutdown.
	/// </summary>
	private Optional<HandshakeStateBase> schedule;
	private DataBuffer<byte> sendBuffer;
	private DataBuffer<byte> sendBufferOwner;
	private long requestId;
	/// <summary>
	/// Copied from the last received buffer and passed into each read request built afterwards.
	/// </summary>
	private bool awaitingData;
	private readonly ItemList<ReceiveDataRequest> receiveRequestPool;
	private readonly ItemList<SendDataRequest> sendRequestPool;
	private readonly ItemList<PendingMessageBuffer> receiveOperationPool;
	private readonly ItemList<SendOperation> sendOperationPool;
	/// <summary>
	/// The send most recently handed to `outboundNode`. `HandleActorMessageAsync` clears it when a
	/// request with the same `Id` finishes, and `UpdateScheduleAsync` marks it completed.
	/// </summary>
	private SendOperation currentSend;
	public TlsDataFlowChannel(PipelineChannel channelData)
	{
		// The exception names a parameter that differs from `channelData`.
		if (channelData == null)
		{
			throw new ArgumentNullException("tlsDataFlowChannelData");
		}
		connectionId = channelData.Capacity;
		dataFlow = new DataFlowBlock();
		inboundNode = channelData.ReceiveNode;
		outboundNode = channelData.SendNode;
		controlNode = channelData.LoggerNode;
		logger = channelData.Log;
		resultFactory = channelData.NetworkContextFactory;
		// The error callback is wrapped in an exception guard, so a fault inside it comes back
		// through its task.
		errorHandler = FuncUtils.ToTaskExceptionGuardFunc<TlsAlert, IFlowContext>(channelData.ConnectionTaskFunc);
		timeouts = channelData.ChannelSettings.bre;
		pendingBuffers = new Queue<DataBuffer<byte>>();
		// Both start as `dkp`, so `HasBufferedData` depends only on `pendingBuffers` until the
		// first `CopyToBuffer` dequeues.
		sendBuffer = sendBufferOwner = DataBuffer<byte>.dkp;
		mainTaskFunc = channelData.DataFlowCompletedTaskFunc;
		actorFlag = new AtomicFlag();
		// The flag is taken before the actor node is built from it. It stays held until
		// `GetLastSendAsync` calls `TryRelease`.
		actorFlag.TryAcquire();
		actorHandler = HandleActorMessageAsync;
		inputNode = PipelineExtensions.ToResilient<TlsResult<IHandshakeHandler>>(
			HandlerFactory.CreateFromContextAsyncFiltered<TlsResult<IHandshakeHandler>>(actorHandler, FlowPolicies.ReadPolicy, FilterReceive),
			() => CompletedTasks.tme,
			OnActorFaultAsync,
			actorFlag);
		// Starts at -1 so that the first `NextRequestId` returns 0.
		requestId = -1L;
		schedule = Optional<HandshakeStateBase>.nen;
		sendQueue = new Queue<TimedSendOperation>();
		activeRequests = new List<DataRequest>();
		sendPending = false;
		lastSendTask = new ValueHolder<Task>(CompletedTasks.tme);
		awaitingData = false;
		// Each of the four pools is created with a size of 3 and its own factory. Pooled requests
		// are handed back in their `Reset` or by the operation's own pool reference.
		receiveRequestPool = new ObjectPool<ReceiveDataRequest>(3, () => new ReceiveDataRequest());
		sendRequestPool = new ObjectPool<SendDataRequest>(3, () => new SendDataRequest());
		sendOperationPool = new ObjectPool<SendOperation>(3, SendOperationFactory);
		receiveOperationPool = new ObjectPool<PendingMessageBuffer>(3, ReceiveOperationFactory);
		stopCts = new CancellationTokenSource();
		dataFlowCts = new CancellationTokenSource();
	}
	/// <summary>
	/// This accessor and the ones below it call `EnsureNotDisposed` first, so they fail in the same
	/// way as the other members once the flow reports disposal.
	/// </summary>
	public int ConnectionId
	{
		get
		{
			EnsureNotDisposed();
			return connectionId;
		}
	}
	public string LogPrefix
	{
		get
		{
			EnsureNotDisposed();
			return LogPrefix2;
		}
	}
	protected DataFlowBlock DataFlow
	{
		get
		{
			EnsureNotDisposed();
			return dataFlow;
		}
	}
	protected ChannelSource<TlsResult<IHandshakeHandler>> ReceiveNode
	{
		get
		{
			EnsureNotDisposed();
			return inputNode;
		}
	}
	protected ChannelSource<object> ControlNode
	{
		get
		{
			EnsureNotDisposed();
			return controlNode;
		}
	}
	protected Func<AsyncState2, IFlowContext> ResultFactory
	{
		get
		{
			EnsureNotDisposed();
			return resultFactory;
		}
	}
	protected Queue<DataBuffer<byte>> PendingBuffers
	{
		get
		{
			EnsureNotDisposed();
			return pendingBuffers;
		}
	}
	protected ChannelSource<TlsResult<PendingMessageBuffer>> InboundNode
	{
		get
		{
			EnsureNotDisposed();
			return inboundNode;
		}
	}
	protected ChannelSource<TlsResult<SendOperation>> OutboundNode
	{
		get
		{
			EnsureNotDisposed();
			return outboundNode;
		}
	}
	protected Func<Task> MainTaskFactory
	{
		get
		{
			EnsureNotDisposed();
			return mainTaskFunc;
		}
	}
	protected Optional<HandshakeStateBase> Schedule
	{
		get
		{
			EnsureNotDisposed();
			return schedule;
		}
	}
	/// <summary>
	/// Wraps the caller's segment as an application-data record and hands it to `SendDataAsync`,
	/// with no send or next schedule and without the shared close completion.
	/// </summary>
	public virtual Task<int> ReadAsync(
		ArraySegment<byte> buffer
		)
	{
		return SendDataAsync(
			new OutgoingRecord(buffer, RecordType2.ApplicationData),
			Optional<HandshakeStateBase>.nen,
			Optional<HandshakeStateBase>.nen,
			false);
	}
	/// <summary>
	/// When `syr` is false, only waits for `dym`. Otherwise it waits for the last `SendDataAsync`
	/// completion, then runs `ReceiveAsync(completion)` on the actor to send close_notify, and
	/// waits for `dym` for up to `ConnectTimeout`. Errors are logged, not thrown.
	/// </summary>
	public virtual async Task FlushAsync()
	{
		EnsureNotDisposed();
		if (!dataFlow.syr())
		{
			await dataFlow.dym.ConfigureAwait(false);
			return;
		}
		try
		{
			try
			{
				logger.ygr(
					LogLevel.Verbose,
					"TLS",
					"TlsDataFlowChannel - awaiting last send task."
				);
				await FuncUtils.WithTaskExceptionGuard(GetLastSendTask).ConfigureAwait(false);
				TaskCompleter<int> completion = new TaskCompleter<int>();
				await SendPacketAsync(
					async () => await ReceiveAsync(completion).ConfigureAwait(false),
					completion,
					SendOptions.sph
				).ConfigureAwait(false);
				await TaskExtensions2.WithTimeoutNonGeneric(dataFlow.dym, timeouts.ConnectTimeout).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				LogWriter.nix(
					logger,
					LogLevel.Verbose,
					"TLS",
					"TlsDataFlowChannel - Exception while shutdown: {0}",
					ex
				);
			}
		}
		finally
		{
			// Runs even after a failure. Cancelling `stopCts` cancels the token of every send
			// operation built by `CreateSendRequest`, because their stop source is either
			// `stopCts` itself or linked to it.
			dataFlow.sza();
			stopCts.Cancel();
		}
	}
	public virtual Task<int> WriteAsync(
		ArraySegment<byte> buffer
		)
	{
		EnsureNotDisposed();
		// An empty write never reaches the actor and resolves at once with `tmh`.
		if (buffer.Count == 0)
		{
			return CompletedTasks.tmh;
		}

		// With `sph`, the returned task follows `receiveResult`, which the queued
		// `SendDataRequest` completes.
		return QueueDataRequest((DataBuffer<byte>)buffer, SendOptions.sph, CancellationToken.None, timeouts.ReadTimeout);
	}
	public void Dispose()
	{
		// Blocks the calling thread until the whole asynchronous shutdown has finished.
		DisposeAsync().AsTask().Wait();
	}
	public async ValueTask DisposeAsync()
	{
		// The first timeout bounds the shutdown sequence in `GetLastSendAsync`. The second bounds
		// the flow task that the sequence returns.
		Task lastTask = await TaskExtensions2.WithTimeout<Task>(GetLastSendAsync(), timeouts.ConnectTimeout).ConfigureAwait(false);
		await TaskExtensions2.WithTimeoutNonGeneric(lastTask, timeouts.ConnectTimeout).ConfigureAwait(false);
	}
	/// <summary>
	/// Called when an inbound read result comes back. Application data is queued and then either
	/// copied into the waiting read or reported as available. Other record types complete the read
	/// with 1 or -1. An empty application record or a non-empty buffer causes the same read to be
	/// posted again, and otherwise queued reads are drained afterwards.
	/// </summary>
	public virtual async Task VisitReceive(
		IHandshakeState message
		)
	{
		EnsureNotDisposed();
		EnsureStarted();
		if (message == null)
		{
			throw new ArgumentNullException("receivedMessage");
		}
		// A context in state `pdl` ends the read with -1 and touches no buffers.
		if (message.Context.State == MessageDirection.pdl)
		{
			message.Context.Complete(-1);
			return;
		}
		PendingMessageBuffer receiveBuffer = message.Sender;
		// Remembered so that the next read built by `CreateReceiveRequest` carries the same value.
		awaitingData = receiveBuffer.IsAwaitingData;
		Exception failure = null;
		try
		{
			dataFlow.dyj = true;
			DataBuffer<byte> data = message.Data;
			int count = 0;
			if (message.RecordType == RecordType2.ApplicationData)
			{
				if (data.dkv)
				{
					logger.ygr(LogLevel.Verbose, "TLS", "TlsDataFlowChannel - Received empty application data.");
					// Empty application data does not complete the read. The same buffer,
					// completer, token and timeout are posted again, so the caller keeps waiting
					// for real data.
					await SendRecordAsync(receiveBuffer.Buffer, schedule, receiveBuffer.ResultSource, receiveBuffer.CancellationToken, receiveBuffer.Timeout).ConfigureAwait(false);
					return;
				}
				EnqueueBuffer(data);
				// `count` is still 0 here, so `ShouldReportBuffered` returns true whenever the
				// read buffer is empty, because data was just queued. For example, 10 bytes
				// arriving for an empty read give a result of 1 and stay queued. Otherwise the
				// bytes are copied and their number is returned.
				count = ShouldReportBuffered(receiveBuffer, count) ? 1 : CopyToBuffer(message.Context.Buffer);
				receiveBuffer.Finish();
			}
			else
			{
				count = GetFinalState(receiveBuffer);
				// A read whose buffer still holds data is posted again rather than completed.
				if (HasData(receiveBuffer))
				{
					await SendRecordAsync(receiveBuffer.Buffer, schedule, receiveBuffer.ResultSource, receiveBuffer.CancellationToken, receiveBuffer.Timeout).ConfigureAwait(false);
					return;
				}
			}
			receiveBuffer.Complete(count);
			// Completing this read frees the inbound path, so reads queued behind it are replayed
			// now.
			await DrainSendQueueAsync().ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			failure = ex;
		}
		if (failure != null)
		{
			await FailAsync(failure, receiveBuffer.ResultSource).ConfigureAwait(false);
		}
	}
	/// <summary>
	/// Completes the outbound operation with the step's `Index`. Any failure goes to `FailAsync`
	/// with that operation's completer.
	/// </summary>
	public virtual async Task VisitSend(
		IHandshakeStep step
		)
	{
		EnsureNotDisposed();
		EnsureStarted();
		if (step == null)
		{
			throw new ArgumentNullException("sendMessage");
		}
		SendOperation operation = step.Context;
		Exception failure = null;
		try
		{
			dataFlow.dyj = true;
			operation.Complete(step.Index);
		}
		catch (Exception ex)
		{
			failure = ex;
		}
		if (failure != null)
		{
			await FailAsync(failure, operation.ResultSource).ConfigureAwait(false);
		}
	}
	/// <summary>
	/// Runs a pooled request on the actor. On failure the channel is invalidated with the request's
	/// completer and its `Finish` context, and the completer is faulted. `Reset` runs on both paths
	/// and its exceptions are swallowed, so the request is still cleared.
	/// </summary>
	public virtual async Task VisitDataRequest(
		IHandshakeProcessor processor
		)
	{
		EnsureNotDisposed();
		EnsureStarted();
		Exception failure = null;
		if (processor == null)
		{
			throw new ArgumentNullException("message");
		}
		try
		{
			await processor.ProcessAsync().ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			failure = ex;
		}
		if (failure != null)
		{
			await FailAsync(failure, processor.Pending, processor.Finish()).ConfigureAwait(false);
			processor.Pending.TrySetException(failure);
		}
		try
		{
			processor.Reset();
		}
		catch (Exception)
		{
		}
	}
	public virtual Task<int> SendDataAsync(
		OutgoingRecord record,
		Optional<HandshakeStateBase> sendSchedule,
		Optional<HandshakeStateBase> nextSchedule,
		bool useCloseCompletion
		)
	{
		Task<int> receiveTask = default;
		EnsureNotDisposed();
		EnsureOpen();
		bool isFailed = false;
		try
		{
			// A closing send shares the flow's `dyn` completer, which
			// `ReceiveAsync(TaskCompleter)` also resolves. Other sends get their own completer.
			TaskCompleter<int> result = useCloseCompletion ? dataFlow.dyn : new TaskCompleter<int>();
			// Recorded before posting, so that `FlushAsync` waits for this send even if it is
			// still queued on the actor.
			lastSendTask.xkz(result.Task);
			ReceiveDataRequest sendDataRequest = receiveRequestPool.afu();
			sendDataRequest.Initialize(
				this,
				record,
				sendSchedule,
				nextSchedule,
				result,
				useCloseCompletion,
				receiveRequestPool
			);
			receiveTask = SendPacketAsync((IHandshakeHandler)sendDataRequest, result, SendOptions.sph);
			return receiveTask;
		}
		catch (Exception)
		{
			isFailed = true;
			throw;
		}
		finally
		{
			// If posting a closing send fails, the flow is still moved on through `sza`, so that
			// shutdown does not wait on `dyn`.
			if (isFailed && useCloseCompletion)
			{
				dataFlow.sza();
			}
		}
	}
	public Task<int> SendDataAsync(
		OutgoingRecord record,
		Optional<HandshakeStateBase> sendSchedule,
		Optional<HandshakeStateBase> nextSchedule
		)
	{
		return SendDataAsync(
			record,
			sendSchedule,
			nextSchedule,
			false);
	}
	public virtual Task<int> ReceiveAsync(
		SendOptions options
		)
	{
		return ReceiveAsync(options, timeouts.ReadTimeout);
	}
	public Task<int> ReceiveAsync(
		SendOptions options,
		TimeSpan timeout
		)
	{
		EnsureNotDisposed();
		// A read request with the empty `dkp` buffer. The default overload uses `ReadTimeout`.
		return QueueDataRequest(DataBuffer<byte>.dkp, options, CancellationToken.None, timeout);
	}
	/// <summary>
	/// Builds a `PlainRecord` with a fresh request id on the actor, turns it into a flow context
	/// through `resultFactory`, and registers it in `activeRequests`. The captured context is
	/// returned once the handler's `Pending` completion finishes.
	/// </summary>
	public virtual async Task<IFlowContext> ProcessRequestAsync()
	{
		IFlowContext result = null;
		EnsureNotDisposed();
		EnsureStarted();
		await SendPacketAsync(
			async () =>
			{
				PlainRecord request = CreateDataRequest();
				result = resultFactory(request);
				await LinkTarget(request).ConfigureAwait(false);
			},
			SendOptions.sph
		).ConfigureAwait(false);
		return result;
	}
	/// <summary>
	/// Posted with `spi`, so the returned task does not wait for the swap. When `schedule.sxz`
	/// holds and requests are active with a send in flight, the in-flight send is marked completed.
	/// Otherwise the old state is shared and disposed before `newSchedule` replaces it.
	/// </summary>
	public virtual Task UpdateScheduleAsync(
		Optional<HandshakeStateBase> newSchedule
		)
	{
		return SendPacketAsync(() =>
		{
			if (schedule.sxz)
			{
				if (activeRequests.Count != 0 && currentSend != null)
				{
					currentSend.MarkCompleted();
				}
				else
				{
					schedule.ibl().Share().Dispose();
				}
			}
			schedule = newSchedule;
			return CompletedTasks.tme;
		}, SendOptions.spi);
	}
	/// <summary>
	/// Reports the number of received bytes not yet read: the `vfw` of every queued buffer plus
	/// what remains of `sendBuffer`. For example, queued 100 and 50 with 20 left in `sendBuffer`
	/// gives 170, and with nothing buffered it gives 0.
	/// </summary>
	Task<int> IJob.ExecuteAsync()
	{
		EnsureNotDisposed();
		TaskCompleter<int> actorBufferSize = new TaskCompleter<int>();
		return SendPacketAsync(() =>
		{
			EnsureNotDisposed();
			if (HasBufferedData())
			{
				int num = pendingBuffers.Sum((DataBuffer<byte> msg) => msg.vfw) + sendBuffer.vfw;
				actorBufferSize.SetResult(num);
			}
			else
			{
				actorBufferSize.SetResult(0);
			}
			return CompletedTasks.tme;
		}, actorBufferSize, SendOptions.sph);
	}
	public string Label => ChannelName;
	public ChannelSource<TlsResult<IHandshakeHandler>> InputNode
	{
		get
		{
			EnsureNotDisposed();
			return inputNode;
		}
	}
	public virtual void StartNodes()
	{
		EnsureNotDisposed();
		// `syq` guards the start. When it is false, nothing is started and the call throws.
		if (!dataFlow.syq())
		{
			throw new InvalidOperationException("Could not start node. ");
		}

		inboundNode.Complete();
		outboundNode.Complete();
		controlNode.Complete();
		dataFlow.syo();
	}
	public override string ToString()
	{
		EnsureNotDisposed();
		return StringFormatter.Format("Name: {0} - ReceiveNode name: {1} - SendNode name: {2} - ConnectionId: {3} - RequestId {4}", new object[] { LogPrefix, ObjectExtensions.ToDisplayString(inboundNode), ObjectExtensions.ToDisplayString(outboundNode), connectionId, requestId });
	}
	/// <summary>
	/// When `dyi` is false or `dyo` is not set, no alert is sent: both this completer and the
	/// shared `dyn` resolve to -1. Otherwise a close_notify alert record goes through the outbound
	/// path with `completion`. Any exception faults both completers.
	/// </summary>
	protected async Task ReceiveAsync(TaskCompleter<int> completion)
	{
		TaskCompleter<int> closeCompletion = dataFlow.dyn;
		try
		{
			if (!dataFlow.dyi || !dataFlow.dyo.IsSet)
			{
				completion.TrySetResult(-1);
				closeCompletion.TrySetResult(-1);
			}
			else
			{
				TlsResult<SendOperation> alertResult = CreateEmptyResult();
				SendOperation operation = CreateSendRequest(CreateAlertRecord(alertResult.Error.Alert), Optional<HandshakeStateBase>.nen, completion, CancellationToken.None);
				await ProcessSendAsync(alertResult, operation).ConfigureAwait(false);
			}
		}
		catch (Exception exc)
		{
			completion.TrySetException(exc);
			closeCompletion.TrySetException(exc);
		}
	}
	/// <summary>
	/// Builds an error result carrying a warning-level close_notify. `ReceiveAsync` uses it both as
	/// the posted message and as the source of the alert record.
	/// </summary>
	protected TlsResult<SendOperation> CreateEmptyResult()
	{
		return ResultMonadExtensions.AsResult<SendOperation>(
			new TlsAlert(
				CreateCloseNotifyAlert()
			)
		);
	}
	/// <summary>
	/// Goes ahead only when `syp` returns true. Each node call is wrapped in an exception guard, so
	/// one failing node does not stop the others from being completed.
	/// </summary>
	protected virtual void CloseNodes()
	{
		EnsureNotDisposed();
		EnsureStarted();
		if (!dataFlow.syp())
		{
			return;
		}
		CompleteNode(outboundNode);
		CompleteNode(inboundNode);
		CompleteNode(controlNode);
	}
	/// <summary>
	/// Same gate as `CloseNodes`, but propagates `fault` to the inbound, outbound and control nodes
	/// in that order.
	/// </summary>
	protected virtual void FaultNodes(Exception fault)
	{
		EnsureNotDisposed();
		EnsureStarted();
		if (!dataFlow.syp())
		{
			return;
		}
		FaultNode(inboundNode, fault);
		FaultNode(outboundNode, fault);
		FaultNode(controlNode, fault);
	}
	protected virtual Task LinkTarget(
		DataRequest request
		)
	{
		activeRequests.Add(
			request
		);
		return Task.CompletedTask;
	}
	protected virtual Task UnlinkTarget(
		DataRequest request
		)
	{
		activeRequests.Remove(request);
		return Task.CompletedTask;
	}
	/// <summary>
	/// Each call uses up one request id.
	/// </summary>
	protected virtual PlainRecord CreateDataRequest()
	{
		return new PlainRecord(
			default,
			connectionId,
			NextRequestId(),
			dataFlowCts
		);
	}
	protected virtual void EnqueueBuffer(DataBuffer<byte> buffer)
	{
		pendingBuffers.Enqueue(buffer);
	}
	/// <summary>
	/// Serves a read from already received data first. If `CopyToBuffer` moved any bytes, the read
	/// completes with that count and nothing is posted; for example, 5 buffered bytes and an 8-byte
	/// buffer complete with 5. Otherwise a read operation is offered to `inboundNode` and
	/// registered.
	/// </summary>
	protected virtual async Task SendRecordAsync(
		DataBuffer<byte> buffer,
		Optional<HandshakeStateBase> recordSchedule,
		TaskCompleter<int> completion,
		CancellationToken cancellationToken,
		TimeSpan timeout
		)
	{
		EnsureNotDisposed();
		CheckCanSend();
		int num = CopyToBuffer(buffer);
		if (num != 0)
		{
			completion.TrySetResult(num);
			return;
		}

		// An empty buffer with `dyh` false must pass the `syx` check before a read can be posted.
		if (buffer.dkv && !DataFlow.dyh)
		{
			dataFlow.syx(ExceptionWrapper);
		}

		PendingMessageBuffer operation = CreateReceiveRequest(
			buffer,
			recordSchedule,
			completion,
			cancellationToken,
			timeout
			);
		TlsResult<PendingMessageBuffer> message = ResultMonadExtensions.WrapResult<PendingMessageBuffer>(operation);
		IFlowContext context = resultFactory(operation);
		// A rejected offer throws instead of posting, so `sendPending` is not set.
		if (!inboundNode.OfferMessage(message, context))
		{
			throw TlsProtocolException.Wrap(new InvalidOperationException(ReceiveRejectedMessage));
		}
		await AfterPost(message, context).ConfigureAwait(false);
		await LinkTarget(operation).ConfigureAwait(false);
		await inboundNode.OfferAsync(message, context).ConfigureAwait(false);
		// From here until `DrainSendQueueAsync` runs, later reads are queued instead of being
		// posted alongside this one.
		sendPending = true;
	}
	/// <summary>
	/// Runs the shutdown steps in order: start the nodes if needed, flush, stop, cancel pending
	/// sends on the actor, close or fault the nodes according to `dyp`, await the main task, finish
	/// the actor, then release buffers, the schedule and the pools. When `syt` is false, only the
	/// existing `dyk` task is returned.
	/// </summary>
	protected async Task<Task> GetLastSendAsync()
	{
		try
		{
			try
			{
				if (!dataFlow.syt())
				{
					return dataFlow.dyk;
				}

				if (!dataFlow.dyl)
				{
					logger.ygr(
						LogLevel.Verbose,
						"TLS",
						"TlsDataFlowChannel - Start was not called."
					);
					StartNodes();
				}

				logger.ygr(
					LogLevel.Verbose,
					"TLS",
					"TlsDataFlowChannel - Shutting down."
				);
				await FuncUtils.WithTaskExceptionGuard(FlushAsync).ConfigureAwait(false);
				logger.ygr(
					LogLevel.Verbose,
					"TLS",
					"TlsDataFlowChannel - Stopping communication."
				);
				dataFlow.sys();
				logger.ygr(
					LogLevel.Verbose,
					"TLS",
					"TlsDataFlowChannel - Scheduling cancel."
				);
				await FuncUtils.WithTaskExceptionGuard(CancelScheduleAsync).ConfigureAwait(false);
				logger.ygr(
					LogLevel.Verbose,
					"TLS",
					"TlsDataFlowChannel - Completing DataFlow."
				);
				// Faults the nodes with the exception stored in `dyp` if there is one, and
				// otherwise closes them.
				dataFlow.dyp.ibr(FaultNodesGuarded, CloseNodesGuarded);
				logger.ygr(
					LogLevel.Verbose,
					"TLS",
					"TlsDataFlowChannel - Awaiting DataFlow main task."
				);
				await FuncUtils.WithTaskExceptionGuard(mainTaskFunc).ConfigureAwait(false);
				logger.ygr(
					LogLevel.Verbose,
					"TLS",
					"TlsDataFlowChannel - Completing actor node."
				);
				// The flag must be released before `inputNode` can complete, because the resilient
				// node was built around it.
				actorFlag.TryRelease();
				await FuncUtils.WithTaskExceptionGuard(inputNode.CompleteAsync).ConfigureAwait(false);
				logger.ygr(
					LogLevel.Verbose,
					"TLS",
					"TlsDataFlowChannel - Awaiting actor node."
				);
				// The actor's task is awaited before the buffers and pools are released, so no
				// handler is still using them.
				await FuncUtils.WithTaskExceptionGuard(GetActorCompletion).ConfigureAwait(false);
				logger.ygr(
					LogLevel.Verbose,
					"TLS",
					"TlsDataFlowChannel - Releasing buffers."
				);
				ReleaseBuffers();
				logger.ygr(
					LogLevel.Verbose,
					"TLS",
					"TlsDataFlowChannel - Destroying schedule."
				);
				// Only a present schedule is shared and then disposed. An absent one is ignored.
				schedule.ibr(
					delegate (HandshakeStateBase state)
					{
						state.Share();
						state.Dispose();
					},
					delegate
					{
					}
				);
				logger.ygr(
					LogLevel.Verbose,
					"TLS",
					"TlsDataFlowChannel - Destroying SelfStartReceiveMessage pool."
				);
				FuncUtils.WithExceptionGuard(DisposeSendRequestPool);
				logger.ygr(
					LogLevel.Verbose,
					"TLS",
					"TlsDataFlowChannel - Destroying SelfStartSendMessage pool."
				);
				FuncUtils.WithExceptionGuard(DisposeReceiveRequestPool);
				logger.ygr(
					LogLevel.Verbose,
					"TLS",
					"TlsDataFlowChannel - Destroying ReceiveDataRequest pool."
				);
				FuncUtils.WithExceptionGuard(DisposeReceiveOperationPool);
				logger.ygr(
					LogLevel.Verbose,
					"TLS",
					"TlsDataFlowChannel - Destroying SendDataRequest pool."
				);
				FuncUtils.WithExceptionGuard(DisposeSendOperationPool);
			}
			catch (Exception exc)
			{
				LogWriter.nix(
					logger,
					LogLevel.Verbose,
					"TLS",
					"TlsDataFlowChannel - Exception while disposing: {0}",
					exc
				);
				try
				{
					FaultNodes(exc);
				}
				catch (Exception arg)
				{
					LogWriter.nix(
						logger,
						LogLevel.Verbose,
						"TLS",
						"TlsDataFlowChannel - Exception while setting faulted: {0}",
						arg
					);
				}
			}
		}
		finally
		{
			// `syz` runs only if the flow task has not completed yet.
			if (!dataFlow.dyk.IsCompleted)
			{
				dataFlow.syz();
			}
		}
		return dataFlow.dyk;
	}
	protected void EnsureNotDisposed()
	{
		dataFlow.syv<TlsDataFlowChannel>(disposedMessage);
	}
	protected void EnsureStarted()
	{
		dataFlow.syy(ExceptionWrapper);
	}
	protected void EnsureOpen()
	{
		dataFlow.syw(ExceptionWrapper);
	}
	/// <summary>
	/// When received bytes are still buffered, the `syx` check is skipped, so reads can still be
	/// served from data that already arrived.
	/// </summary>
	protected void CheckCanSend()
	{
		if (HasBufferedData()) return;
		dataFlow.syx(ExceptionWrapper);
	}
	/// <summary>
	/// Handles an error result taken from the actor. When the target is unavailable and the request
	/// is in state `pdk`, it completes with -1. A protocol error completes with 0. An uncancelled
	/// or unavailable error on a request in state `pdj` either sends close_notify or drains the
	/// queue. Any other error fails the channel.
	/// </summary>
	protected virtual async Task HandleErrorAsync(
		TlsAlert error,
		DataRequest request,
		IFlowContext context
		)
	{
		Exception failure = null;
		try
		{
			LogWriter.nix(
				logger,
				LogLevel.Verbose,
				"TLS",
				"TlsDataFlowChannel - An exception occurred: {0}",
				error
			);
			Exception mappedError = ResultExtensions.MapError(error, request);
			bool isUnavailable = ResultExtensions.IsUnavailable(error);
			if (IsOutgoingCanceled(request, isUnavailable))
			{
				dataFlow.sym();
				request.Complete(-1);
				return;
			}

			if (ResultExtensions.IsDisposedError(error))
			{
				// A disposed error releases `dyo`, so `ReceiveAsync(TaskCompleter)` afterwards
				// resolves with -1 instead of sending an alert.
				dataFlow.dyo.TryRelease();
			}

			if (ResultExtensions.IsProtocolError(error))
			{
				request.Complete(0);
				return;
			}

			if (ResultExtensions.IsNotCanceled(error, request) || isUnavailable)
			{
				if (request.State == MessageDirection.pdj)
				{
					if (isUnavailable)
					{
						// The close_notify is posted with `spi`, so this handler does not wait for
						// it while it is itself running on the actor.
						dataFlow.syn();
						TaskCompleter<int> completion = new TaskCompleter<int>();
						if (dataFlow.syr())
						{
							await SendPacketAsync(() => ReceiveAsync(completion), completion, SendOptions.spi).ConfigureAwait(false);
						}

						request.Complete(0);
					}
					else
					{
						await DrainSendQueueAsync().ConfigureAwait(false);
					}
				}
			}
			else
			{
				await FailAsync(mappedError, request.ResultSource, context).ConfigureAwait(false);
			}

			// Every path that does not return early ends by completing the request with the mapped
			// error.
			request.Complete(mappedError);
		}
		catch (Exception ex)
		{
			failure = ex;
		}
		if (failure != null)
		{
			await FailAsync(failure, request.ResultSource).ConfigureAwait(false);
			request.Complete(failure);
		}
	}
	/// <summary>
	/// Wraps the handler and posts it to the actor. If the offer is refused, the actor's own fault
	/// (or a new `InvalidOperationException`) is wrapped, reported through `errorHandler` and
	/// thrown. With `sph` the result is `completion`'s value; any other option returns `tmh` right
	/// after posting.
	/// </summary>
	protected virtual async Task<int> SendPacketAsync(
		IHandshakeHandler handler,
		TaskCompleter<int> completion,
		SendOptions options
		)
	{
		TlsResult<IHandshakeHandler> message = ResultMonadExtensions.WrapResult<IHandshakeHandler>(handler);
		if (!inputNode.OfferMessage(message, FlowNode.Default))
		{
			Exception source = (inputNode.Identity.IsFaulted ? inputNode.Identity.Exception : new InvalidOperationException());
			TlsProtocolException fault = TlsProtocolException.Wrap(source);
			await errorHandler((TlsAlert)fault, FlowNode.Default).ConfigureAwait(false);
			throw fault;
		}

		inputNode.Post(message, FlowNode.Default);
		return await (options == SendOptions.sph ? completion.Task : CompletedTasks.tmh).ConfigureAwait(false);
	}
	protected virtual Task<int> SendPacketAsync(
		Func<Task> action,
		TaskCompleter<int> completion,
		SendOptions options
		)
	{
		return SendPacketAsync(new DelegateTaskAction(action), completion, options);
	}
	protected virtual Task<int> SendPacketAsync(
		Func<Task> action,
		SendOptions options
		)
	{
		DelegateTaskAction taskAction = new DelegateTaskAction(action);
		// The handler's own `Pending` completer serves as the completion that callers wait on.
		return SendPacketAsync(taskAction, taskAction.Pending, options);
	}
	protected virtual async Task SendMessageAsync(
		OutgoingRecord record,
		Optional<HandshakeStateBase> sendSchedule,
		TaskCompleter<int> completion,
		CancellationToken cancellationToken
		)
	{
		EnsureNotDisposed();
		EnsureOpen();
		if (record == null)
		{
			throw new ArgumentNullException("sendDataInfo");
		}
		// Alert and handshake records must carry a payload, while an empty application-data record
		// is allowed.
		if (record.Payload.dkv && (record.ContentType == RecordType2.Alert || record.ContentType == RecordType2.Handshake))
		{
			throw new TlsProtocolException(EmptyHandshakeDataMessage);
		}
		SendOperation operation = CreateSendRequest(record, sendSchedule, completion, cancellationToken);
		currentSend = operation;
		await ProcessSendAsync(ResultMonadExtensions.WrapResult<SendOperation>(operation), operation).ConfigureAwait(false);
	}
	/// <summary>
	/// Offers the operation to `outboundNode` and throws if it is refused. It then registers the
	/// operation in `activeRequests` and passes it on with `OfferAsync`.
	/// </summary>
	protected async Task ProcessSendAsync(
		TlsResult<SendOperation> message,
		SendOperation operation
		)
	{
		IFlowContext context = resultFactory(operation);
		if (!outboundNode.OfferMessage(message, context))
		{
			throw TlsProtocolException.Wrap(new InvalidOperationException(SendRejectedMessage));
		}
		await AfterPost(message, context).ConfigureAwait(false);
		await LinkTarget(operation).ConfigureAwait(false);
		await outboundNode.OfferAsync(message, context).ConfigureAwait(false);
	}
	/// <summary>
	/// Send operations are tied to `stopCts`, so `FlushAsync` can cancel them. They use
	/// `WriteTimeoutMs`.
	/// </summary>
	protected virtual SendOperation CreateSendRequest(
		OutgoingRecord record,
		Optional<HandshakeStateBase> sendSchedule,
		TaskCompleter<int> completion,
		CancellationToken cancellationToken
		)
	{
		long id = NextRequestId();
		CancellationPair pair = CreateCancellationPair(cancellationToken, stopCts);
		SendOperation operation = sendOperationPool.afu();
		operation.Initialize(record, connectionId, id, sendSchedule, completion, pair.StopSource.Token, pair.DataFlowSource, timeouts.WriteTimeoutMs, sendOperationPool);
		return operation;
	}
	/// <summary>
	/// Lets the handler visit this channel. `GetCapacity` is called on the context whether or not
	/// the handler fails. A failure invalidates the channel without a completer and is then
	/// rethrown wrapped as a TLS exception.
	/// </summary>
	protected virtual async Task ProcessReceiveAsync(
		IHandshakeHandler handler,
		IFlowContext context
		)
	{
		Exception failure = null;
		try
		{
			try
			{
				await handler.HandleAsync(this).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				failure = ex;
			}
		}
		finally
		{
			context.GetCapacity();
		}
		if (failure != null)
		{
			await FailAsync(failure, null).ConfigureAwait(false);
			throw TlsProtocolException.Wrap(failure);
		}
	}
	/// <summary>
	/// Copies queued received bytes into `destination` until it is full or nothing is buffered, and
	/// returns the total. For example, with an 8-byte destination and queued buffers of 5 and 10,
	/// it copies 5 and releases that buffer, then copies 3 and keeps 7 in `sendBuffer`, returning
	/// 8.
	/// </summary>
	protected virtual int CopyToBuffer(
		DataBuffer<byte> destination
		)
	{
		int result = 0;
		DataBuffer<byte> remaining = destination;
		while (!remaining.dkv && HasBufferedData())
		{
			if (sendBuffer.dkv)
			{
				sendBuffer = sendBufferOwner = pendingBuffers.Dequeue();
			}
			int num = Math.Min(remaining.vfw, sendBuffer.vfw);
			DataBuffer<byte> chunk = sendBuffer.myd(0, num);
			chunk.myg(remaining);
			result += num;
			remaining = remaining.myc(num);
			sendBuffer = sendBuffer.myc(num);
			// The owner is released only once its slice is exhausted. A partly read buffer stays
			// owned for the next copy.
			if (sendBuffer.dkv)
			{
				SegmentExtensions.ReleaseBuffer(sendBufferOwner);
				sendBufferOwner = DataBuffer<byte>.dkp;
			}
		}

		return result;
	}
	protected virtual long NextRequestId()
	{
		// Pre-increments, so ids run 0, 1, 2 and so on, across sends, reads and plain requests.
		return requestId = requestId + 1;
	}
	/// <summary>
	/// Read operations are tied to `dataFlowCts`, so `CancelPendingSends` cancels them. The
	/// `awaitingData` value from the last received record is carried over.
	/// </summary>
	protected virtual PendingMessageBuffer CreateReceiveRequest(
		DataBuffer<byte> buffer,
		Optional<HandshakeStateBase> receiveSchedule,
		TaskCompleter<int> completion,
		CancellationToken cancellationToken,
		TimeSpan timeout
		)
	{
		long id = NextRequestId();
		CancellationPair pair = CreateCancellationPair(cancellationToken, dataFlowCts);
		PendingMessageBuffer operation = receiveOperationPool.afu();
		operation.Initialize(buffer, connectionId, id, receiveSchedule, completion, pair.StopSource.Token, pair.DataFlowSource, (int)timeout.TotalMilliseconds, awaitingData, receiveOperationPool);
		return operation;
	}
	/// <summary>
	/// Returns true only for an empty state buffer with `count` 0 while data is buffered. Any
	/// non-zero count returns false.
	/// </summary>
	private bool ShouldReportBuffered(
		AsyncState2 state,
		int count
		)
	{
		if (state.IsBufferEmpty)
		{
			if (count == 0)
			{
				return HasBufferedData();
			}
		}

		return false;
	}
	/// <summary>
	/// Returns 1 when any message in the buffer is final, otherwise -1.
	/// </summary>
	private static int GetFinalState(PendingMessageBuffer buffer)
	{
		if (buffer.AnyMessageFinal)
		{
			return 1;
		}
		return -1;
	}
	/// <summary>
	/// The actor lets through values, propagated errors and cancellations. Any other error result
	/// is filtered out.
	/// </summary>
	private static bool FilterReceive(
		TlsResult<IHandshakeHandler> message,
		IFlowContext context
		)
	{
		if (message.HasValue || message.Error.IsErrorPropagated)
		{
			return true;
		}

		return ResultExtensions.IsCanceled(message.Error);
	}
	/// <summary>
	/// Turns a fault of the actor node into an internal-error alert and offers it back to the same
	/// node, so that it reaches `HandleErrorAsync`.
	/// </summary>
	private async Task OnActorFaultAsync(Exception fault)
	{
		await inputNode.OfferAsync(
			(TlsResult<IHandshakeHandler>)TlsAlert.InternalErrorAlert((Optional<Exception>)fault),
			FlowNode.Default
		).ConfigureAwait(false);
	}
	private async Task HandleActorMessageAsync(
		TlsResult<IHandshakeHandler> message,
		IFlowContext context
		)
	{
		DataRequest request = context.Request as DataRequest;
		Exception failure = null;
		try
		{
			try
			{
				// Skips messages whose context can no longer accept them when the request has
				// already completed.
				if (!context.CanAccept && request.Completion.IsCompleted)
				{
					return;
				}
				if (message.IsError)
				{
					await HandleErrorAsync(message.Error, request, context).ConfigureAwait(false);
				}
				else
				{
					await ProcessReceiveAsync(message.Value, context).ConfigureAwait(false);
				}
			}
			catch (Exception ex)
			{
				failure = ex;
			}
		}
		finally
		{
			// Clears `currentSend` when the finished request is that send, so
			// `UpdateScheduleAsync` no longer marks it.
			if (currentSend != null && currentSend.Id == request.Id)
			{
				currentSend = null;
			}
		}
		try
		{
			if (failure != null)
			{
				await FailAsync(failure, request.ResultSource).ConfigureAwait(false);
				request.Complete(failure);
			}
		}
		finally
		{
			// Disposes only linked sources made by `CreateCancellationPair`. The shared
			// `dataFlowCts` and `stopCts` stay alive for other requests.
			if (IsOwnedLinkedSource(request.CancellationSource))
			{
				request.CancellationSource.Dispose();
			}
		}
	}
	private static bool IsOutgoingCanceled(
		AsyncState2 state,
		bool isUnavailable
		)
	{
		// Returns true only for an unavailable error on a state of `pdk`.
		if (isUnavailable)
		{
			return state.State == MessageDirection.pdk;
		}
		return false;
	}
	/// <summary>
	/// No-op hook awaited between each node offer and its registration.
	/// </summary>
	private static Task AfterPost(
		object message,
		IFlowContext context
		)
	{
		return CompletedTasks.tme;
	}
	/// <summary>
	/// When the caller's token can be cancelled, the stop source is a new linked source over that
	/// token and `dataFlowSource`. Otherwise it is `dataFlowSource` itself, which
	/// `IsOwnedLinkedSource` later declines to dispose.
	/// </summary>
	private static CancellationPair CreateCancellationPair(
		CancellationToken cancellationToken,
		CancellationTokenSource dataFlowSource
		)
	{
		CancellationTokenSource dataFlowCtsCopy = dataFlowSource;
		return new CancellationPair(dataFlowSource, cancellationToken.CanBeCanceled ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, dataFlowSource.Token) : dataFlowCtsCopy);
	}
	private async Task CancelScheduleAsync()
	{
		await SendPacketAsync(CancelPendingSendsAsync, SendOptions.sph).ConfigureAwait(false);
	}
	/// <summary>
	/// Stops the flow and cancels queued work, logging any exception. It then stores the error in
	/// `dyp` and calls `sza` in all cases. A `Tls13DowngradeException` is not passed on to
	/// `errorHandler`.
	/// </summary>
	private async Task InvalidateAsync(
		Exception error,
		IFlowContext context
		)
	{
		try
		{
			try
			{
				dataFlow.sys();
				CancelPendingSends();
			}
			catch (Exception arg)
			{
				LogWriter.nix(
					logger,
					LogLevel.Verbose,
					"TLS",
					"TlsDataFlowChannel - Exception while invalidating channel: {0}",
					arg
				);
			}
		}
		finally
		{
			dataFlow.dyp = (Optional<Exception>)error;
			dataFlow.sza();
		}
		if (error is Tls13DowngradeException)
		{
			return;
		}
		await errorHandler((TlsAlert)error, context ?? FlowNode.Default).ConfigureAwait(false);
	}
	private static void FaultNode(
		ChannelCloser node,
		Exception fault
		)
	{
		FuncUtils.WithExceptionGuard(() => node.OnFaulted(fault));
	}
	private static void CompleteNode(ChannelCloser node)
	{
		FuncUtils.WithExceptionGuard(node.OnCompleted);
	}
	/// <summary>
	/// The completer is faulted in `finally`, with the TLS form of the error, so it ends even if
	/// invalidation throws.
	/// </summary>
	private async Task FailAsync(
		Exception error,
		TaskCompleter<int> completion,
		IFlowContext context = null
		)
	{
		Exception reported = error;
		try
		{
			LogWriter.nix(
				logger,
				LogLevel.Verbose,
				"TLS",
				"TlsDataFlowChannel - An exception occurred: {0}",
				error
			);
			reported = TlsProtocolException.AsTlsException(error);
			await InvalidateAsync(error, context).ConfigureAwait(false);
		}
		finally
		{
			if (completion != null)
			{
				completion.TrySetException(reported);
			}
		}
	}
	/// <summary>
	/// Cancels every queued read's completer and every operation tied to `dataFlowCts`, then
	/// forgets all queued and active requests.
	/// </summary>
	private void CancelPendingSends()
	{
		EnumerableExtensions.ForEach<TimedSendOperation>(
			sendQueue,
			(TimedSendOperation item) => item.Output.TrySetCanceled()
			);
		dataFlowCts.Cancel();
		sendQueue.Clear();
		activeRequests.Clear();
	}
	/// <summary>
	/// Replays queued reads until one is actually posted, which sets `sendPending` again, or the
	/// queue is empty. A read served from buffered data does not set `sendPending`, so the loop
	/// goes on. Reads that were already completed, for example cancelled ones, are skipped.
	/// </summary>
	private async Task DrainSendQueueAsync()
	{
		TaskCompleter<int> current = null;
		Exception failure = null;
		try
		{
			sendPending = false;
			while (!sendPending && sendQueue.Count != 0)
			{
				TimedSendOperation operation = sendQueue.Dequeue();
				current = operation.Output;
				if (current.Task.IsCompleted)
				{
					continue;
				}
				await SendRecordAsync(operation.Payload, schedule, operation.Output, operation.CancellationToken, operation.Timeout).ConfigureAwait(false);
			}
		}
		catch (Exception ex)
		{
			failure = ex;
		}
		if (failure != null)
		{
			// Only the completer of the read being replayed is faulted; the channel as a whole is
			// invalidated.
			await FailAsync(failure, current).ConfigureAwait(false);
		}
	}
	private static bool HasData(AsyncState2 state) => !state.IsBufferEmpty;
	/// <summary>
	/// Takes a pooled `SendDataRequest` with a new completer and posts it to the actor; the
	/// returned task follows that completer when `options` is `sph`.
	/// </summary>
	private Task<int> QueueDataRequest(
		DataBuffer<byte> buffer,
		SendOptions options,
		CancellationToken cancellationToken,
		TimeSpan timeout
		)
	{
		SendDataRequest sendOptimizedDataRequest = sendRequestPool.afu();
		TaskCompleter<int> receiveResult = new TaskCompleter<int>();
		sendOptimizedDataRequest.Initialize(this, buffer, cancellationToken, timeout, receiveResult, sendRequestPool);
		return SendPacketAsync((IHandshakeHandler)sendOptimizedDataRequest, receiveResult, options);
	}
	/// <summary>
	/// True while part of the head slice is left or any buffer is still queued.
	/// </summary>
	private bool HasBufferedData() => !sendBuffer.dkv || pendingBuffers.Count > 0;
	private void ReleaseBuffers()
	{
		SegmentExtensions.ReleaseBuffer(sendBufferOwner);
		while (pendingBuffers.Count > 0)
		{
			SegmentExtensions.ReleaseBuffer(pendingBuffers.Dequeue());
		}
	}
	private static TlsAlert2 CreateCloseNotifyAlert()
	{
		return new TlsAlert2(AlertLevel.Warning, AlertDescription3.CloseNotify);
	}
	/// <summary>
	/// True for any source other than the two shared ones owned by the channel.
	/// </summary>
	private bool IsOwnedLinkedSource(CancellationTokenSource source)
	{
		if (source != dataFlowCts)
		{
			return source != stopCts;
		}

		return false;
	}
	static TlsDataFlowChannel()
	{
		ExceptionWrapper = TlsProtocolException.Wrap;
		ReceiveOperationFactory = PendingMessageBuffer.Create;
		SendOperationFactory = SendOperation.Create;
	}
	private Task GetLastSendTask()
	{
		return lastSendTask.rtt;
	}
	/// <summary>
	/// Guarded wrappers used as the two branches of `dyp.ibr` during shutdown.
	/// </summary>
	private void FaultNodesGuarded(Exception fault) => FuncUtils.WithExceptionGuard(() => FaultNodes(fault));
	private void CloseNodesGuarded() => FuncUtils.WithExceptionGuard(CloseNodes);
	private Task GetActorCompletion()
	{
		return inputNode.Identity;
	}
	private void DisposeSendRequestPool()
	{
		sendRequestPool.Dispose();
	}
	private void DisposeReceiveRequestPool()
	{
		receiveRequestPool.Dispose();
	}
	private void DisposeReceiveOperationPool()
	{
		receiveOperationPool.Dispose();
	}
	private void DisposeSendOperationPool()
	{
		sendOperationPool.Dispose();
	}
	private Task CancelPendingSendsAsync()
	{
		CancelPendingSends();
		return Task.CompletedTask;
	}
	/// <summary>
	/// Pairs the channel's shared source with the stop source passed to an operation. The stop
	/// source is either linked to the shared one or the same object.
	/// </summary>
	private struct CancellationPair
	{
		private CancellationTokenSource dataFlowSource;
		private CancellationTokenSource stopSource;
		public CancellationTokenSource DataFlowSource
		{
			readonly get{ return dataFlowSource; }
			private set{ dataFlowSource = value; }
		}
		public CancellationTokenSource StopSource
		{
			readonly get{ return stopSource; }
			private set{ stopSource = value; }
		}
		public CancellationPair(
			CancellationTokenSource dataFlowCts,
			CancellationTokenSource linkedSource
			)
		{
			this = default;
			if (dataFlowCts == null)
			{
				throw new ArgumentNullException("dataFlowCts");
			}
			StopSource = linkedSource;
			DataFlowSource = dataFlowCts;
		}
	}
	/// <summary>
	/// Pooled actor request that sends one outgoing record. It uses its own schedule through `ibn`
	/// with the channel's current one, and afterwards updates the channel schedule from
	/// `nextSchedule`.
	/// </summary>
	private class ReceiveDataRequest :
		IHandshakeProcessor,
		IHandshakeHandler
	{
		private TlsDataFlowChannel owner;
		private OutgoingRecord record;
		private Optional<HandshakeStateBase> schedule;
		private Optional<HandshakeStateBase> nextSchedule;
		private bool closing;
		private ItemList<ReceiveDataRequest> pool;
		private TaskCompleter<int> pending;
		public Task HandleAsync(
			ChannelNode node
			)
		{
			return node.VisitDataRequest(this);
		}
		public RequestKind Input
		{
			get
			{
				return RequestKind.aem;
			}
		}
		public TaskCompleter<int> Pending
		{
			get{ return pending; }
			private set{ pending = value; }
		}
		public void Initialize(
			TlsDataFlowChannel channel,
			OutgoingRecord outgoingRecord,
			Optional<HandshakeStateBase> sendSchedule,
			Optional<HandshakeStateBase> followingSchedule,
			TaskCompleter<int> completion,
			bool isClosing,
			ItemList<ReceiveDataRequest> requestPool
			)
		{
			owner = channel;
			record = outgoingRecord;
			schedule = sendSchedule;
			nextSchedule = followingSchedule;
			Pending = completion;
			closing = isClosing;
			pool = requestPool;
		}
		/// <summary>
		/// Exceptions are put on `Pending` rather than thrown. For a closing send, `sym` runs in
		/// `finally`, whether or not the send succeeded.
		/// </summary>
		public async Task ProcessAsync()
		{
			try
			{
				try
				{
					owner.EnsureNotDisposed();
					owner.EnsureOpen();
					Optional<HandshakeStateBase> sendSchedule = schedule.ibn(owner.Schedule);
					await owner.SendMessageAsync(record, sendSchedule, Pending, CancellationToken.None).ConfigureAwait(false);
					owner.schedule = nextSchedule.ibn(owner.schedule);
				}
				catch (Exception ex)
				{
					Pending.TrySetException(ex);
				}
			}
			finally
			{
				if (closing)
				{
					owner.dataFlow.sym();
				}
			}
		}
		/// <summary>
		/// Clears the request's fields. It goes back to its pool only when
		/// `FeatureFlags3.AllowEarlyData` is set and a pool was given.
		/// </summary>
		public void Reset()
		{
			owner = null;
			record = null;
			schedule = null;
			nextSchedule = null;
			closing = false;
			if (FeatureFlags3.AllowEarlyData && pool != null)
			{
				pool.afw(this);
			}
			pool = null;
		}
		/// <summary>
		/// Context that `VisitDataRequest` passes to `FailAsync` when this request fails.
		/// </summary>
		public IFlowContext Finish()
		{
			return FlowNode.Alternate;
		}
	}
	/// <summary>
	/// Pooled actor request for a read. It queues itself while another read is outstanding and
	/// otherwise posts through `SendRecordAsync`.
	/// </summary>
	private class SendDataRequest :
		IHandshakeProcessor,
		IHandshakeHandler
	{
		private TlsDataFlowChannel owner;
		private DataBuffer<byte> buffer;
		private CancellationToken cancellationToken;
		private TimeSpan timeout;
		private ItemList<SendDataRequest> pool;
		private TaskCompleter<int> pending;
		public Task HandleAsync(
			ChannelNode node
			)
		{
			return node.VisitDataRequest(this);
		}
		public RequestKind Input
		{
			get
			{
				return RequestKind.aen;
			}
		}
		public TaskCompleter<int> Pending
		{
			get{ return pending; }
			private set{ pending = value; }
		}
		public Task ProcessAsync()
		{
			Task result = default;
			try
			{
				owner.EnsureNotDisposed();
				owner.CheckCanSend();
				// While a read is outstanding, this one is parked in `sendQueue` and finishes
				// later through `DrainSendQueueAsync`.
				if (owner.sendPending)
				{
					TimedSendOperation operation = new TimedSendOperation(buffer, Pending, cancellationToken, timeout);
					owner.sendQueue.Enqueue(operation);
					result = CompletedTasks.tme;
				}
				else
				{
					Optional<HandshakeStateBase> sendSchedule = owner.schedule;
					result = owner.SendRecordAsync(
						buffer,
						sendSchedule,
						Pending,
						cancellationToken,
						timeout
						);
				}
			}
			catch (Exception exc)
			{
				// The completer is faulted before rethrowing, so the caller's task ends even
				// though `VisitDataRequest` also handles the exception.
				Pending.TrySetException(
					exc
				);
				throw;
			}
			return result;
		}
		public void Initialize(
			TlsDataFlowChannel channel,
			DataBuffer<byte> data,
			CancellationToken token,
			TimeSpan requestTimeout,
			TaskCompleter<int> completion,
			ItemList<SendDataRequest> requestPool
			)
		{
			owner = channel;
			buffer = data;
			cancellationToken = token;
			timeout = requestTimeout;
			Pending = completion;
			pool = requestPool;
		}
		/// <summary>
		/// Restores empty defaults. As with the other request type, it returns to the pool only
		/// when `FeatureFlags3.AllowEarlyData` is set.
		/// </summary>
		public void Reset()
		{
			owner = null;
			buffer = DataBuffer<byte>.dkp;
			cancellationToken = CancellationToken.None;
			timeout = TimeSpan.Zero;
			if (FeatureFlags3.AllowEarlyData && pool != null)
			{
				pool.afw(this);
			}
			pool = null;
		}
		public IFlowContext Finish()
		{
			return FlowNode.Fallback;
		}
	}
}
