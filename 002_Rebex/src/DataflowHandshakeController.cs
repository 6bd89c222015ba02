/*
 * Drives a TLS handshake as a dataflow block. SendAsync(HandshakeOptions) installs a single shared
 * completer and pushes a client or server start pseudo-message into the handshake message node.
 * State transitions and alerts then come back through the wrapped m_sendHandshakeNode into
 * ProcessMessageAsync, which updates m_handshakeState and settles the completer with success or a
 * TlsErrorException. Once the handshake task has completed, later transitions only track the
 * current record counter, so that reaching its key update task sends an
 * InitKeyUpdatePseudoMessage. Every public member except Dispose and DisposeAsync throws once
 * m_closed is set, and m_closed is set only at the end of DisposeCoreAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Rebex;
using Rebex.Utils.Functional;

/// <summary>
/// IHandshakeChannel implementation working with the specified tlsDataFlowChannel. Outgoing messages are sent to the "handshakeMessageNode" from the ctor.
/// </summary>
internal class DataflowHandshakeController : IHandshakeChannel, IAsyncDisposable, IDisposable, FlowBlock<TlsResult<StateTransition>, Unit>, ChannelSource<TlsResult<StateTransition>>, ChannelCloser
{
    /// <summary>
    /// Used as the message of the exception thrown to the starter, and stored in the completer,
    /// when the handshake message node refuses the start message.
    /// </summary>
    public const string StartRejectedMessage = "Could not start handshake. Handshake dataflow node rejected initial message.";
    /// <summary>
    /// Thrown by the Completion getter when it is read before SendAsync(HandshakeOptions) has
    /// installed a completer.
    /// </summary>
    public const string TaskUnavailableMessage = "Handshake task is not available. Use method StartHandshakeAsync first!";
    /// <summary>
    /// Used as the whole failure message when there is no inner exception, or as the prefix of the
    /// inner message; ProcessRecordAsync also uses it for an alert with no description.
    /// </summary>
    public const string HandshakeFailedMessage = "Handshake failed.";
    public const string HandshakeTimeoutMessage = "The handshake has timed out.";
    private const string Name = "DataflowHandshakeController";

    /// <summary>
    /// Holds the completer of the current handshake; it stays null until the first
    /// SendAsync(HandshakeOptions) call installs one, and it is never replaced afterwards.
    /// </summary>
    private readonly ValueHolder<TaskCompleter<object>> m_handshakeTaskCompletionSource;
    /// <summary>
    /// Shared by Complete and Fault so that the wrapped node gets at most one OnCompleted or
    /// OnFaulted call from this class.
    /// </summary>
    private readonly AtomicFlag m_startHandshakeFlag;
    /// <summary>
    /// Acquired in the constructor and released only during disposal; it is handed to the resilient
    /// wrapper.
    /// </summary>
    private readonly AtomicFlag m_blockInitialized;
    private readonly ChannelSource<TlsResult<HandshakeMessage2>> m_handshakeMessageNode;
    private readonly CompletionGuardNode<TlsResult<StateTransition>> m_sendHandshakeNode;
    private readonly ChannelNode m_tlsDataFlowChannel;
    private volatile bool m_closed;
    /// <summary>
    /// The latest state of the handshake state machine.
    /// </summary>
    private volatile HandshakeMessageType m_handshakeState;
    /// <summary>
    /// Countdown of records still to arrive before the channel is read again; null means no
    /// countdown is running.
    /// </summary>
    private int? m_awaitedPeerRecordSequenceNumber;
    private readonly ReadPhase m_tlsRole;
    private readonly IConnectionSettings m_tlsConnectionInfo;
    /// <summary>
    /// First alert that arrived while the state was NewSessionTicket or CertificateUrl; its
    /// exception is added to the exception of a later failure.
    /// </summary>
    private TlsAlert m_pendingAlert;
    /// <summary>
    /// Counter whose key update task is currently being watched; reference comparison with it
    /// avoids re-arming the same watch.
    /// </summary>
    private RecordCounter m_recordCounter;
    /// <summary>
    /// Cancels the continuation on the watched counter's key update task when a new counter
    /// replaces it or when the instance is disposed.
    /// </summary>
    private CancellationTokenSource m_keyUpdateResendingTimeoutCancellationTokenSource;

    /// <summary>
    /// Initializes a new instance of the <see cref="DataflowHandshakeController" /> class.
    /// </summary>
    /// <param name="tlsDataFlowChannel">The TLS data flow channel.</param>
    /// <param name="handshakeMessageNode">The handshake message node.</param>
    /// <param name="endPointRole">The endpoint role of the configured connection.</param>
    /// <param name="tlsConnectionInfo">The TLS connection information.</param>
    /// <exception cref="ArgumentNullException">
    /// tlsDataFlowChannel or handshakeMessageNode or tlsConnectionInfo is a null reference
    /// </exception>
    public DataflowHandshakeController(ChannelNode tlsDataFlowChannel,
                                       ChannelSource<TlsResult<HandshakeMessage2>> handshakeMessageNode,
                                       ReadPhase endPointRole,
                                       IConnectionSettings tlsConnectionInfo)
    {
        if (tlsDataFlowChannel is null) throw new ArgumentNullException(nameof(tlsDataFlowChannel));
        if (handshakeMessageNode is null) throw new ArgumentNullException(nameof(handshakeMessageNode));
        if (tlsConnectionInfo is null) throw new ArgumentNullException(nameof(tlsConnectionInfo));
        // The default ReadPhase value is rejected, because StartHandshakeAsync picks client or
        // server behaviour from this role.
        if (endPointRole == default(ReadPhase)) throw new ArgumentException(nameof(endPointRole));

        m_tlsDataFlowChannel = tlsDataFlowChannel;
        m_closed = false;
        m_handshakeState = HandshakeMessageType.HelloRequest;
        m_handshakeTaskCompletionSource = new ValueHolder<TaskCompleter<object>>();
        m_startHandshakeFlag = new AtomicFlag();
        m_handshakeMessageNode = handshakeMessageNode;
        m_blockInitialized = new AtomicFlag();
        // Acquired at once, so the flag stays held for the whole life of the instance until
        // DisposeCoreAsync releases it.
        m_blockInitialized.TryAcquire();
        m_tlsRole = endPointRole;
        m_tlsConnectionInfo = tlsConnectionInfo;

        // Every incoming transition or alert is run through ProcessMessageAsync; completion or
        // fault of the inner node is turned into an internal-error alert by OnNodeCompletedAsync
        // and OnNodeFaultedAsync.
        m_sendHandshakeNode = PipelineExtensions.ToResilient<TlsResult<StateTransition>>(
            new ActionTarget<TlsResult<StateTransition>>(ProcessMessageAsync, FlowPolicies.WritePolicy) { Name = Name },
            OnNodeCompletedAsync,
            OnNodeFaultedAsync,
            m_blockInitialized);
    }

    /// <inheritdoc />
    public virtual Task<HandshakeMessageType> ReadTypeAsync()
    {
        ThrowIfDisposed();
        // Returns a completed task holding a snapshot of the volatile state; the state can change
        // right after it is read.
        return TaskExtensions2.WrapInTask<HandshakeMessageType>(m_handshakeState);
    }

    /// <inheritdoc />
    public virtual Task SendAsync(HandshakeOptions handshakeSettings)
    {
        ThrowIfDisposed();

        if (handshakeSettings is null) throw new ArgumentNullException(nameof(handshakeSettings));
        // Fast path: once a completer exists, every caller gets the same handshake task, and the
        // settings passed here are ignored.
        TaskCompleter<object> startedHandshake = m_handshakeTaskCompletionSource.Result;
        if (startedHandshake != null) // handshake has been already started
        {
            return startedHandshake.Task;
        }

        // The update takes effect only while no completer is stored, so if two callers race, only
        // the winner starts the handshake and the loser falls through to the stored task.
        if (m_handshakeTaskCompletionSource.TryUpdate(new TaskCompleter<object>(), (current, candidate) => current == null))
        {
            // The winner's task also covers the sending of the start message, so a rejected start
            // message reaches this caller as an exception.
            return StartHandshakeAsync(handshakeSettings);
        }

        return m_handshakeTaskCompletionSource.Result.Task;
    }

    /// <inheritdoc />
    public virtual void Start()
    {
        ThrowIfDisposed();
        m_sendHandshakeNode.Complete();
    }

    /// <inheritdoc />
    public virtual void Complete()
    {
        ThrowIfDisposed();

        try
        {
            // Settles a handshake that is still pending with a failure carrying
            // HandshakeFailedMessage; if it has already completed, nothing changes.
            CompleteTasksAndClean(null);
            if (m_startHandshakeFlag.TryAcquire())
            {
                m_sendHandshakeNode.OnCompleted();
            }
        }
        catch (Exception ex)
        {
            CompleteTasksAndClean(ex);
        }
    }

    /// <inheritdoc />
    public virtual void Fault(Exception exception)
    {
        ThrowIfDisposed();
        try
        {
            // Only the first of Complete or Fault to acquire the flag forwards the signal to the
            // node; later calls do nothing.
            if (this.m_startHandshakeFlag.TryAcquire())
            {
                m_sendHandshakeNode.OnFaulted(exception);
            }
        }
        catch (Exception ex)
        {
            // A throwing forward is turned into a handshake failure instead of reaching the
            // caller.
            this.CompleteTasksAndClean(ex);
        }
    }

    /// <inheritdoc />
    public virtual Task SendAsync(TlsResult<StateTransition> message, IFlowContext context)
    {
        ThrowIfDisposed();
        // The message enters the same ProcessMessageAsync pipeline as Post and Offer.
        return m_sendHandshakeNode.OfferAsync(message, context);
    }

    /// <inheritdoc />
    public void Post(TlsResult<StateTransition> message, IFlowContext context)
    {
        ThrowIfDisposed();
        m_sendHandshakeNode.Post(message, context);
    }

    /// <inheritdoc />
    public virtual bool Offer(TlsResult<StateTransition> message, IFlowContext context)
    {
        ThrowIfDisposed();
        return m_sendHandshakeNode.OfferMessage(message, context);
    }

    public async ValueTask DisposeAsync()
    {
        await DisposeCoreAsync().ConfigureAwait(false);
    }

    /// <inheritdoc />
    public void LinkTo(ChannelSource<Unit> target) => ThrowIfDisposed();

    /// <inheritdoc cref="System.IDisposable.Dispose"/>
    public void Dispose() => this.DisposeAsync().AsTask().Wait();

    /// <inheritdoc />
    public string ChannelName
    {
        get
        {
            ThrowIfDisposed();
            return this.m_sendHandshakeNode.Name;
        }
        set
        {
            ThrowIfDisposed();
            this.m_sendHandshakeNode.Name = value;
        }
    }

    /// <inheritdoc />
    public Task Completion
    {
        get
        {
            ThrowIfDisposed();
            // Reads the holder once, so the null check and the returned task use the same
            // completer.
            TaskCompleter<object> handshakeResult = this.m_handshakeTaskCompletionSource.Result; // snapshot
            if (handshakeResult is null)
                throw new InvalidOperationException(TaskUnavailableMessage);
            return handshakeResult.Task;
        }
    }

    /// <inheritdoc />
    public Task Completion2
    {
        get
        {
            ThrowIfDisposed();
            // Completion of the wrapped node itself, as opposed to Completion, which is the
            // outcome of the handshake.
            return this.m_sendHandshakeNode.CompletionTask;
        }
    }

    /// <inheritdoc />
    public IEnumerable<ChannelCloser> Children
    {
        get
        {
            ThrowIfDisposed();
            return Enumerable.Empty<ChannelCloser>();
        }
    }

    /// <inheritdoc />
    public override string ToString()
    {
        ThrowIfDisposed();
        return StringFormatter.Format("{0} : {1}", new object[] { this.ChannelName, this.m_sendHandshakeNode });
    }

    /// <summary>
    /// Makes sure this instance was not disposed and exception is thrown if it has been.
    /// </summary>
    protected virtual void ThrowIfDisposed()
    {
        if (m_closed) ExceptionHelper.ThrowDisposed(this.GetType());
    }

    /// <summary>
    /// Completes the handshake node and releases the resources of this instance.
    /// </summary>
    protected virtual async ValueTask DisposeCoreAsync()
    {
        // Completing first fails a pending handshake; m_closed is still false at this point, so
        // the ThrowIfDisposed inside Complete passes.
        FuncUtils.WithExceptionGuard(Complete);
        m_blockInitialized.TryRelease();
        // Waits for the node to drain after its flag is released; failures of that wait are
        // wrapped in the exception guard.
        await FuncUtils.WithTaskExceptionGuard(m_sendHandshakeNode.CompleteAsync).ConfigureAwait(false);

        // Stops any pending key update watch, so no InitKeyUpdatePseudoMessage is sent after
        // disposal.
        this.m_keyUpdateResendingTimeoutCancellationTokenSource?.Cancel();
        // Set last, so the calls above can still go through the members that check for disposal.
        this.m_closed = true;
    }

    private async Task CompleteHandshakeAsync(Optional<Exception> error)
    {
        // Feeds an internal-error alert back into the node, so that the end of the node is handled
        // like any other alert.
        await m_sendHandshakeNode.OfferAsync((TlsResult<StateTransition>)TlsAlert.InternalErrorAlert(error), FlowNode.Default).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the initial TLS handshake messages to start a new handshake
    /// </summary>
    /// <param name="handshakeSettings">The handshake settings.</param>
    private async Task StartHandshakeAsync(HandshakeOptions handshakeSettings)
    {
        // The context comes from the TLS channel and is used for both the offer and the send
        // below.
        IFlowContext context = await m_tlsDataFlowChannel.GetContextAsync().ConfigureAwait(false);

        HandshakeMessage2 startMessage;
        // Only ReadPhase.Header starts as a client; every other non-default role sends the server
        // start message.
        if (this.m_tlsRole != ReadPhase.Header)
        {
            startMessage = new ServerStartHandshakePseudoMessage(handshakeSettings);
        }
        else
        {
            startMessage = new ClientStartHandshakePseudoMessage(handshakeSettings);
        }

        TlsResult<HandshakeMessage2> handshakeRecord = ResultMonadExtensions.WrapResult<HandshakeMessage2>(startMessage);
        // The start message is first offered and then sent. A rejected offer faults the stored
        // completer and throws to the caller.
        if (!m_handshakeMessageNode.Offer(handshakeRecord, context))
        {
            var startRejected = new TlsErrorException(StartRejectedMessage);
            this.m_handshakeTaskCompletionSource.Result.TrySetException(startRejected);
            throw startRejected;
        }

        try
        {
            // A send failure faults the stored completer instead of being thrown here, and the
            // await below then rethrows it as a TlsErrorException.
            await this.m_handshakeMessageNode.SendAsync(handshakeRecord, context).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            this.CompleteTasksAndClean(ex);
        }

        var handshakeTask = this.m_handshakeTaskCompletionSource.Result.Task;
        // The returned task finishes only when the whole handshake has finished, not merely when
        // the start message was sent.
        await handshakeTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Handles a message of the handshake state machine.
    /// </summary>
    private async Task ProcessMessageAsync(TlsResult<StateTransition> message, IFlowContext context)
    {
        try
        {
            ThrowIfDisposed();
            // Messages that arrive before any handshake was started are dropped.
            if (this.m_handshakeTaskCompletionSource.Result is null)
                return;

            // After the handshake has finished, messages only update the state and the key update
            // watch; alerts then no longer fail anything.
            if (this.m_handshakeTaskCompletionSource.Result.Task.IsCompleted)
            {
                if (message.HasValue)
                    m_handshakeState = message.Value.NextStateKind;
                this.SetStateStarvationTimer(message);
                return;
            }

            // An error result is handled as an alert; a value is handled as a state transition.
            await message.Match<Task>(alert => ProcessRecordAsync(alert, context.Request), transition => ReceiveMessageAsync(transition, context)).ConfigureAwait(false);
            // Checked again because this message may itself have completed the handshake, so the
            // watch is armed on that transition's keys.
            if (this.m_handshakeTaskCompletionSource.Result.Task.IsCompleted)
                this.SetStateStarvationTimer(message);
        }
        catch (Exception ex)
        {
            LogWriter.Write(context.Mode, LogLevel.Error, "TLS", "An error occurred during handshake:", ex);
            CompleteTasksAndClean(ex);
        }
    }

    /// <summary>
    /// Listens for the record counter of the current keys in order to start a key update
    /// when its key update task completes.
    /// </summary>
    /// <param name="message">The message of the handshake state machine.</param>
    private void SetStateStarvationTimer(TlsResult<StateTransition> message)
    {
        // Error results carry no key schedule, so there is nothing to watch.
        if (message.IsError)
            return;

        HandshakeMessageType nextState = message.Value.NextStateKind;
        // These two states are the ones that OperateOnState treats as failure, so no key update
        // watch is started for them.
        if (nextState == HandshakeMessageType.MessageHash || nextState == HandshakeMessageType.ServerKeyExchange)
            return;

        RecordCounter counter = message.Value.KeySchedule.GetValue().Counter;
        if (ReferenceEquals(m_recordCounter, counter))
            return; // nothing changed

        m_keyUpdateResendingTimeoutCancellationTokenSource?.Cancel();
        m_keyUpdateResendingTimeoutCancellationTokenSource = new CancellationTokenSource();

        // When the key update task finishes, or when it is cancelled through the token,
        // InitiateKeyUpdateAsync runs with that task.
        TaskExtensions2.ThenSelectResult<MessageDirection, Task>(
            TaskExtensions2.WithCancellation<MessageDirection>(counter.KeyUpdateTask, m_keyUpdateResendingTimeoutCancellationTokenSource.Token),
            InitiateKeyUpdateAsync);
        m_recordCounter = counter;
    }

    private async Task InitiateKeyUpdateAsync(Task<MessageDirection> maxRecordsReachedTask)
    {
        try
        {
            // Cancellation is expected whenever the watch is replaced or the instance is disposed;
            // such tasks, and faulted ones, are reported and no key update is sent.
            if (maxRecordsReachedTask.IsCanceled || maxRecordsReachedTask.IsFaulted)
            {
                ExceptionHelper.ReportFailure("HandshakeController-initiateKeyUpdate maxRecordsReachedTask failed", maxRecordsReachedTask.Exception);
                return;
            }

            IFlowContext context = await m_tlsDataFlowChannel.GetContextAsync().ConfigureAwait(false);
            // The pseudo-message asks the handshake state machine to start a key update for the
            // current keys.
            await m_handshakeMessageNode.SendAsync(ResultMonadExtensions.WrapResult<HandshakeMessage2>(new InitKeyUpdatePseudoMessage()), context).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Runs as a detached continuation, so failures are only reported and never reach the
            // handshake task.
            ExceptionHelper.ReportFailure("HandshakeController-initiateKeyUpdate method failed", ex);
        }
    }

    private async Task ReceiveMessageAsync(StateTransition transition, IFlowContext context)
    {
        try
        {
            m_handshakeState = transition.NextStateKind;
            // Certificate or KeyUpdate can complete the handshake here; ServerKeyExchange or
            // MessageHash can fail it.
            this.OperateOnState();

            // Once the handshake has been settled, no more records are counted; capacity is
            // requested and the method returns.
            if (Completion.IsCompleted)
            {
                context.GetCapacity();
                return;
            }

            if (!IsRecordCountReached(context))
                return;

            context.GetCapacity();
            // The cast throws when the channel does not implement ITimedReader; that error, like
            // any other here, fails the handshake.
            await ((ITimedReader)m_tlsDataFlowChannel).ReceiveAsync(SendOptions.Default).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Also catches exceptions from Validate inside OperateOnState, so a rejected
            // connection fails the handshake.
            CompleteTasksAndClean(ex);
        }
    }

    private bool IsRecordCountReached(IFlowContext context)
    {
        // Starts a countdown from the request's record count. For example, with a count of 3 the
        // calls leave 2 and 1 and return false, and the third call reaches 0, resets the countdown
        // and returns true.
        if (!m_awaitedPeerRecordSequenceNumber.HasValue)
            m_awaitedPeerRecordSequenceNumber = context.Request.RecordCount;

        m_awaitedPeerRecordSequenceNumber = m_awaitedPeerRecordSequenceNumber - 1;
        if (m_awaitedPeerRecordSequenceNumber != 0)
            return false;

        m_awaitedPeerRecordSequenceNumber = null;
        return true;
    }

    /// <summary>
    /// Processes the state of the handshake.
    /// </summary>
    private void OperateOnState()
    {
        switch (m_handshakeState)
        {
            case HandshakeMessageType.Certificate:
            case HandshakeMessageType.KeyUpdate:
                // Validation runs before success is recorded, so a throwing Validate fails the
                // handshake instead of completing it.
                m_tlsConnectionInfo.Validate();
                // Succeeds only the first time; a later KeyUpdate finds the task already
                // completed.
                if (this.m_handshakeTaskCompletionSource.Result.TrySetResult(null))
                    return;
                if (this.m_handshakeTaskCompletionSource.Result.Task.IsFaulted ||
                    this.m_handshakeTaskCompletionSource.Result.Task.IsCanceled)
                {
                    // Reached only when the handshake had already failed or been cancelled before
                    // this transition arrived.
                    m_tlsConnectionInfo.IsClosed();
                }
                return;
            case HandshakeMessageType.ServerKeyExchange:
            case HandshakeMessageType.MessageHash:
                // Reaching either state fails the handshake with the generic failure message.
                CompleteTasksAndClean(null);
                return;
        }
    }

    private async Task ProcessRecordAsync(TlsAlert alert, AsyncState2 request)
    {
        try
        {
            // Incoming alerts in these two states are held back instead of failing the handshake;
            // only the first one is kept.
            if (request.Direction == MessageDirection.Incoming &&
                (m_handshakeState == HandshakeMessageType.NewSessionTicket || m_handshakeState == HandshakeMessageType.CertificateUrl))
            {
                if (m_pendingAlert is null)
                    m_pendingAlert = alert;
                return;
            }

            if (ResultExtensions.IsDisposedError(alert))
            {
                // For a disposed error, the request's count task is awaited first, with its
                // exceptions guarded, before the handshake is failed.
                await FuncUtils.WithTaskExceptionGuard<int>(() => request.CountTask).ConfigureAwait(false);
            }

            // Uses the alert's own exception if it has one; otherwise a TlsProtocolException
            // carrying the alert description, or HandshakeFailedMessage when there is no
            // description.
            Exception error = alert.Exception.ValueOr(new TlsProtocolException(alert.Alert.Match<string>(description => description.ToString(), () => HandshakeFailedMessage)));
            if (m_pendingAlert != null && m_pendingAlert.Exception.HasValue)
                error = new AggregateException(error, m_pendingAlert.Exception.GetValue());

            CompleteTasksAndClean(error);
        }
        catch (Exception ex)
        {
            CompleteTasksAndClean(ex);
        }
    }

    /// <summary>
    /// Completes the handshake task managed by this handshake controller.
    /// </summary>
    /// <param name="exception">Exception possibly encountered and signalling the need for tasks completion.</param>
    private void CompleteTasksAndClean(Exception exception)
    {
        var handshakeResult = m_handshakeTaskCompletionSource.Result; // snapshot
        // Makes the method idempotent: without a completer, or once the task is done, later calls
        // change nothing.
        if (handshakeResult is null || handshakeResult.Task.IsCompleted)
        {
            return;
        }

        if (exception != null)
        {
            ExceptionHelper.ReportFailure("Handshake task completed - exception: ", exception);
        }

        // Timeouts get their own message and the SocketOption.Timeout marker; for example, an
        // inner message "x" otherwise gives "Handshake failed. x".
        var handshakeException = NetworkHelpers.IsTimeoutError(exception)
            ? new TlsErrorException(HandshakeTimeoutMessage, exception, SocketOption.Timeout)
            : new TlsErrorException(HandshakeFailureMessage(exception), exception);
        this.m_handshakeTaskCompletionSource.Result.TrySetException(handshakeException);
    }

    /// <summary>
    /// A null exception gives just HandshakeFailedMessage, which is what Complete and the failure
    /// states in OperateOnState produce.
    /// </summary>
    private static string HandshakeFailureMessage(Exception exception) => exception != null ? StringFormatter.Format("{0} {1}", new object[] { HandshakeFailedMessage, exception.Message }) : HandshakeFailedMessage;

    private Task OnNodeCompletedAsync() => CompleteHandshakeAsync(Optional<Exception>.None);

    private Task OnNodeFaultedAsync(Exception exception) => CompleteHandshakeAsync((Optional<Exception>)exception);
}
