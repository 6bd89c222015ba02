/*
 * Runs the TLS handshake as a dataflow node: StartHandshakeAsync installs one shared result
 * source, sends a client or server start message to the handshake message node, and waits for that
 * source. State transitions and errors then arrive as items in the wrapped action node, are
 * handled in OnHandshakeItemAsync, and complete the source on HandshakeCompleted or
 * KeyUpdateCompleted or fault it on Closed, Failed or an error. Once the handshake is done, each
 * new record counter is watched so that a key update starts when it completes. The
 * _handshakeSource value is null until StartHandshakeAsync runs, and OnHandshakeItemAsync drops
 * items until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
#nullable enable
internal class DataflowHandshakeController
: DataFlowEntry
, IAsyncDisposable
, IDisposable
, DataFlowBlock<AsyncResult<StateTransition>, Unit>
, Hook<AsyncResult<StateTransition>>
, IDataFlowNode
{
public const string HandshakeStartErrorMessage = 
    "Could not start handshake. Handshake dataflow node rejected initial message." ;
public const string TaskUnavailableMessage = 
    "Handshake task is not available. Use method StartHandshakeAsync first!" ;
public const string HandshakeFailedMessage = "Handshake failed." ;
public const string HandshakeTimeoutMessage = "The handshake has timed out." ;
private const string DefaultName = "DataflowHandshakeController" ;
/// <summary>
/// Holds the one result source for the handshake. Null means the handshake was never started, and
/// once set it is never replaced.
/// </summary>
private readonly 
    ValueHolder
    <
        ResultSource<object>
        >
    _handshakeSource ;
/// <summary>
/// Taken in the constructor and handed to the surrogate node. ShutdownAsync releases it just before
/// it completes the node.
/// </summary>
private readonly AtomicLatch _nodeLatch ;
private readonly AtomicLatch _completionLatch ;
private readonly Hook<AsyncResult<HandshakeMessage>> _handshakeMessageNode ;
private readonly CompletionSurrogateNode<AsyncResult<StateTransition>> _node ;
private readonly IVisitor? _channel ;
private volatile bool _disposed ;
private volatile ConnectionInfo _state ;
/// <summary>
/// Counts down how many transitions remain before a key update is requested. It is reloaded from
/// the request limit when null and reset to null after each request.
/// </summary>
private int? _recordsUntilKeyUpdate ;
private readonly AlertLevel _endPointRole ;
private readonly TlsConnectionInfo _connectionInfo ;
private ErrorFactory? _firstError ;
/// <summary>
/// The record counter that is being watched now. ScheduleKeyUpdate compares against it so the same
/// counter gets only one continuation.
/// </summary>
private RecordCounter2? _recordCounter ;
private CancellationTokenSource? _keyUpdateCancellation ;
public DataflowHandshakeController(IVisitor tlsDataFlowChannel, Hook<AsyncResult<HandshakeMessage>> handshakeMessageNode, AlertLevel endPointRole, TlsConnectionInfo tlsConnectionInfo)
{
if (tlsDataFlowChannel == null) throw new ArgumentNullException( nameof(tlsDataFlowChannel) );
if (handshakeMessageNode == null ) throw new ArgumentNullException( nameof(handshakeMessageNode) );
if (tlsConnectionInfo == null ) throw new ArgumentNullException( nameof(tlsConnectionInfo) );
if (endPointRole == default) throw new ArgumentException( nameof(endPointRole) );
_channel = tlsDataFlowChannel ;
_handshakeSource =
     new ValueHolder
        <ResultSource<object>>();
_completionLatch = new AtomicLatch();
_nodeLatch = new AtomicLatch();
_nodeLatch.TryAcquire() ;
_state = ConnectionInfo.Initial ;
_firstError = null ;
_endPointRole = endPointRole ;
// Node completion and node faults are both turned into error items by FailAsync. Those items come
// back through OnHandshakeItemAsync like any other input.
_node = DataFlowNodes.CreateSurrogate<AsyncResult<StateTransition>>(
        new AsyncActionNode<AsyncResult<StateTransition>>(
          OnHandshakeItemAsync, Defaults2.NodeOptions )
        { Name = DefaultName }
      , OnNodeCompletedAsync
      , OnNodeFaultedAsync
      , _nodeLatch ) ;
_handshakeMessageNode = handshakeMessageNode ;
_connectionInfo = tlsConnectionInfo ;
_recordCounter = null ;
_keyUpdateCancellation = null ;
_disposed = false ;
_recordsUntilKeyUpdate = null ;
}
public virtual Task
<
ConnectionInfo
>
GetStateAsync()
{
EnsureStarted() ;
return TaskExtensions2.WrapInTask<ConnectionInfo>(_state);
}
public virtual Task StartHandshakeAsync(ClientHandshakeSettings handshakeSettings)
{
EnsureStarted() ;
if (handshakeSettings == null) throw new ArgumentNullException( nameof(handshakeSettings) );
var x = _handshakeSource.Value ;
if (x != null) return x.Task ;
// The predicate lets only the first caller install a source. A caller that loses the race skips
// the start and returns the winner's task.
if (_handshakeSource.TrySet(
    new ResultSource<object>()
                           , (current, _) => current == null
                          ))
  return RunStartHandshakeAsync(handshakeSettings) ;
return _handshakeSource.Value !.Task ;
}
public virtual void CompleteNode()
{
EnsureStarted() ;
_node.CompleteNode();
}
public virtual void OnCompleted()
{
EnsureStarted() ;
try
  {
  // Faults a pending handshake with the plain failure message. It does nothing if the handshake
  // never started or has already finished.
  FailHandshake(null);
  // The completion latch ensures the node is completed or faulted only once, whichever of
  // OnCompleted and OnFaulted comes first.
  if (_completionLatch.TryAcquire())
    _node.OnCompleted();
  }
catch (Exception e)
  { FailHandshake(e); }
}
public virtual void OnFaulted(Exception exception)
{
EnsureStarted() ;
try
  {
  if (_completionLatch.TryAcquire())
    _node.OnFaulted(exception);
  }
catch (Exception e)
  { FailHandshake(e); }
}
public virtual Task SendAsync(AsyncResult<StateTransition> item, CallOptions options)
{
EnsureStarted() ;
return _node.SendAsync(item, options);
}
public void Post(AsyncResult<StateTransition> item, CallOptions options)
{
EnsureStarted() ;
_node.Post(item, options);
}
public virtual bool Offer(AsyncResult<StateTransition> item, CallOptions options)
{
EnsureStarted() ;
return _node.Offer(item, options);
}
public async ValueTask DisposeAsync()
{
await ShutdownAsync().ConfigureAwait(false);
}
/// <summary>
/// Only the disposal check runs here. The target is not stored, and Targets always returns an empty
/// sequence.
/// </summary>
public void LinkTo(Hook<Unit> target)
{
EnsureStarted() ;
}
/// <summary>
/// Blocks the calling thread until the whole asynchronous shutdown has finished.
/// </summary>
public void Dispose() => DisposeAsync().AsTask().Wait() ;
public string Name
{
get
  {
  EnsureStarted() ;
  return _node.Name;
  }
set
  {
  EnsureStarted() ;
  _node.Name = value;
  }
}
public Task HandshakeTask
{
get
  {
  EnsureStarted() ;
  var a = _handshakeSource.Value;
  if (a == null)
    { throw new InvalidOperationException(TaskUnavailableMessage); }
  return a.Task;
  }
}
public Task Completion
{
get
  {
  EnsureStarted() ;
  return _node.Completion;
  }
}
public Task InnerCompletion => Completion;
public IEnumerable<IDataFlowNode> Targets
{
get
  {
  EnsureStarted() ;
  return Enumerable.Empty<IDataFlowNode>() ;
  }
}
public override string ToString()
{
EnsureStarted() ;
return StringFormatter.Format( "{0} : {1}", Name, _node);
}
protected virtual void EnsureStarted()
{
if (_disposed)
  ThrowHelper.ThrowObjectDisposed( GetType() );
}
/// <summary>
/// _disposed is set last because OnCompleted calls EnsureStarted, which would throw once the flag
/// is set. OnCompleted faults any pending handshake before the node is completed.
/// </summary>
protected virtual async ValueTask ShutdownAsync()
{
Rebex.Utils.Functional.FuncUtils.WithExceptionGuard(OnCompleted);
_nodeLatch.TryRelease();
await Rebex.Utils.Functional.FuncUtils.WithTaskExceptionGuard(_node.CompleteAsync).ConfigureAwait(false);
if (_keyUpdateCancellation != null) _keyUpdateCancellation.Cancel();
_disposed = true;
}
/// <summary>
/// The error item goes into this controller's own node. If the handshake is still pending, it then
/// reaches OnErrorAsync and FailHandshake.
/// </summary>
private async Task FailAsync(Optional<Exception> error)
{
await _node.SendAsync(
    ErrorFactory.Create(error), CompletionStatus.Pending).ConfigureAwait(false) ;
}
private async Task RunStartHandshakeAsync(ClientHandshakeSettings settings)
{
CallOptions options;
HandshakeMessage start;
AsyncResult<HandshakeMessage> message;
options = await _channel !.CreateCallOptionsAsync().ConfigureAwait(false);
// Any role other than Client is treated as the server side.
if (_endPointRole != AlertLevel.Client)
  start = new ServerHandshakeStartMessage( settings );
else
  start = new ClientStartHandshakeMessage( settings );
message = DeferredExtensions.ToResult<HandshakeMessage>( start ) ;
// If the handshake node refuses the start message, the handshake source is faulted and the caller
// gets the exception.
if (!_handshakeMessageNode.TryReceive(message, options))
  {
  var rejected = new ProtocolViolationException(HandshakeStartErrorMessage);
  _handshakeSource.Value !.TrySetException(rejected);
  throw rejected;
  }
// Exceptions from processing fault the shared source instead of escaping here. The caller sees the
// outcome by awaiting that source.
try
  {
  await _handshakeMessageNode.ProcessAsync(
      message, options ).ConfigureAwait(false);
  }
catch (Exception e)
  { FailHandshake(e); }
await _handshakeSource.Value !.Task.ConfigureAwait(false);
}
private async Task OnHandshakeItemAsync(AsyncResult<StateTransition> item, CallOptions options)
{
try
  {
  EnsureStarted() ;
  if (_handshakeSource.Value == null)
    return;
  // Once the handshake has finished, items only update the state and reschedule key updates. Error
  // items are not handled any further.
  if (_handshakeSource.Value.Task.IsCompleted)
    {
    if (item.HasValue)
      _state = item.Value.StateKind;
    ScheduleKeyUpdate(item);
    return;
    }
  await item.Match<Task>(
      error => OnErrorAsync(error, options.Request)
    , transition => OnTransitionAsync(transition, options)).ConfigureAwait(false);
  // If this item just completed the handshake, key-update watching starts at once instead of
  // waiting for the next item.
  if (_handshakeSource.Value.Task.IsCompleted)
    ScheduleKeyUpdate(item);
  }
catch (Exception e)
  {
  LogHelper.Write(options.Log, Rebex.LogLevel.Error, "TLS", "An error occurred during handshake:", e);
  FailHandshake(e);
  }
}
/// <summary>
/// Error items, Closing and Closed states, and a counter that is already watched all return early.
/// A new counter cancels the previous watch before it is registered.
/// </summary>
private void ScheduleKeyUpdate(AsyncResult<StateTransition> item)
{
if (item.IsError) return;
if (item.Value.StateKind == ConnectionInfo.Closing
    || item.Value.StateKind == ConnectionInfo.Closed)
  return;
RecordCounter2 counter = item.Value.KeySchedule.GetValue().RecordCounter;
if (_recordCounter == counter) return;
if (_keyUpdateCancellation != null) _keyUpdateCancellation.Cancel();
_keyUpdateCancellation = new CancellationTokenSource();
TaskExtensions2.ContinueWithResultFunc<DataRequestKind, Task>(
      TaskExtensions2.WithCancellation<DataRequestKind>(counter.Completion, _keyUpdateCancellation.Token)
    , InitiateKeyUpdateAsync ) ;
_recordCounter = counter;
}
private async Task InitiateKeyUpdateAsync(
    Task<DataRequestKind> maxRecordsReachedTask
    )
{
try
  {
  // Canceled means a newer counter or shutdown replaced this watch. The outcome is only traced and
  // no key update is sent.
  if (maxRecordsReachedTask.IsCanceled || maxRecordsReachedTask.IsFaulted)
    {
    ThrowHelper.Trace(
        "HandshakeController-initiateKeyUpdate maxRecordsReachedTask failed" ,
        maxRecordsReachedTask.Exception ) ;
    return;
    }
  CallOptions options;
  options = await _channel !.CreateCallOptionsAsync().ConfigureAwait(false);
  // Failures here are only traced. They never fault the handshake task.
  await _handshakeMessageNode.ProcessAsync(
      DeferredExtensions.ToResult<HandshakeMessage>(new InitKeyUpdateMessage()), options).ConfigureAwait(false);
  }
catch (Exception e)
  {
  ThrowHelper.Trace(
      "HandshakeController-initiateKeyUpdate method failed" ,
      e ) ;
  }
}
private async Task OnTransitionAsync(StateTransition transition, CallOptions options)
{
try
  {
  _state = transition.StateKind;
  ApplyState();
  // After the handshake has finished, transitions do not count toward the record limit.
  if (HandshakeTask.IsCompleted)
    {
    options.GetDepth();
    return;
    }
  // The key update request is sent only when the countdown reaches zero.
  if (!CountDownRecords(options))
    return;
  options.GetDepth();
  await ((IMessageReceiver)_channel !).
        RequestAsync(HandshakeMode.KeyUpdate).ConfigureAwait(false);
  }
catch (Exception e)
  { FailHandshake(e); }
}
/// <summary>
/// With a request Limit of 3, the first call loads 3 and decrements to 2, returning false. The
/// second call goes to 1 and returns false. The third reaches 0, resets to null and returns true,
/// so the next call reloads 3. With a Limit of 1, the first call returns true.
/// </summary>
private bool CountDownRecords(CallOptions options)
{
if (!(_recordsUntilKeyUpdate.HasValue))
  _recordsUntilKeyUpdate = options.Request.Limit;
_recordsUntilKeyUpdate  =
    _recordsUntilKeyUpdate.HasValue
      ? _recordsUntilKeyUpdate - 1
      : null
;
if (!(_recordsUntilKeyUpdate.HasValue
       && _recordsUntilKeyUpdate == 0))
  return false;
_recordsUntilKeyUpdate  =  null;
return true;
}
/// <summary>
/// On HandshakeCompleted or KeyUpdateCompleted, the connection info is notified and the source is
/// completed. If the source had already faulted or been canceled, an abort is reported as well.
/// Closed and Failed fault a pending handshake.
/// </summary>
private void ApplyState()
{
ConnectionInfo state = _state;
switch (state)
{
case ConnectionInfo.HandshakeCompleted:
case ConnectionInfo.KeyUpdateCompleted:
    _connectionInfo.OnHandshakeCompleted();
    if (_handshakeSource.Value !
          .TrySetResult(null))
      { return; }
    if (!_handshakeSource.Value.Task.IsFaulted
        && !_handshakeSource.Value.Task.IsCanceled)
      return;
    _connectionInfo.OnHandshakeAborted();
    return;
case ConnectionInfo.Closed:
case ConnectionInfo.Failed:
    FailHandshake(null);
    return;
default :
    return;
}
}
private async Task OnErrorAsync(ErrorFactory error, DataRequestBase request)
{
try
  {
  // A failed key update while connected is not fatal. Only the first such error is kept, and it is
  // joined into the next fatal failure.
  if (request.Kind == DataRequestKind.KeyUpdate
      && (_state == ConnectionInfo.Connected
          || _state == ConnectionInfo.ConnectedResumed))
    {
    if (_firstError == null)
      _firstError = error;
    return;
    }
  // The request result is awaited before failing, and any exception from it is guarded.
  if (ErrorHelpers.RequiresFlush(error))
    await Rebex.Utils.Functional.FuncUtils.WithTaskExceptionGuard<int>(() => request.Result).ConfigureAwait(false);
  // The error's own exception is preferred. Otherwise the alert text is used, or the plain failure
  // message when there is no alert.
  Exception failure = error.Exception.ValueOr(
      new InternalTlsException(error.Alert.Match<string>(alert => alert.ToString(), () => HandshakeFailedMessage)));
  if (_firstError != null)
    if (_firstError.Exception.HasValue)
      failure = new AggregateException(failure, _firstError.Exception.GetValue());
  FailHandshake(failure);
  }
catch (Exception e)
  { FailHandshake(e); }
}
/// <summary>
/// Does nothing when there is no source or it has already completed. Timeout exceptions are wrapped
/// with ErrorKind.Timeout, and all other exceptions get the composed failure message.
/// </summary>
private void FailHandshake(Exception? exception)
{
var source = _handshakeSource.Value;
if (source == null || source.Task.IsCompleted)
  return;
if (exception != null)
  ThrowHelper.Trace(
      "Handshake task completed - exception: " ,
      exception) ;
Exception failure =
    SocketHelpers.IsTimeoutException(exception)
      ? new ProtocolViolationException(HandshakeTimeoutMessage, exception, ErrorKind.Timeout)
      : new ProtocolViolationException(GetFailureMessage(exception), exception)
        ;
_handshakeSource.Value.TrySetException(failure);
}
/// <summary>
/// An inner message "Connection reset" gives "Handshake failed. Connection reset". A null exception
/// gives just "Handshake failed.".
/// </summary>
private static string GetFailureMessage(Exception? exception)
{
if (exception != null)
  return StringFormatter.Format("{0} {1}", HandshakeFailedMessage, exception.Message);
return HandshakeFailedMessage;
}
/// <summary>
/// A completed node is reported as an error item that carries no exception.
/// </summary>
private Task OnNodeCompletedAsync()
{
return FailAsync(Optional<Exception>.None);
}
private Task OnNodeFaultedAsync(Exception exception)
{
return FailAsync(exception);
}
}
