/*
 * Wraps a connected Socket as an asynchronous channel by turning SocketAsyncEventArgs completions
 * into Task<int> results. Each I/O call stores a fresh TaskCompletionSource in the UserToken of
 * that direction's reusable event args and starts the socket operation. CompletionBegin then
 * settles the task, either from the Completed event or directly when the socket finished
 * synchronously. A StateGuard is entered by the public members, and shutdown and dispose are run
 * through it. Disposal first shuts down the send side, then disposes the socket and both event
 * args, and finally cancels any task still pending.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rebex.Utils.Functional;

internal abstract class NetworkMessages
{
	public const string NetworkChannelFormat = "Network channel: {0} #";
	public const string ShutdownMessage = "Cannot run operation after shutdown.";
	public const string UnexpectedCallMessage = "Unexpected method call.";
	public const string ReadInProgressMessage = "Another read operation is in progress.";
	public const string WriteInProgressMessage = "Another write operation is in progress.";
}

internal class SocketChannel : IChannel, IAsyncReaderWriter, IAsyncReader, IDisposable, IAsyncDisposable, IAsyncWriter, ISocketProvider
{
	/// <summary>
	/// Entered at the start of each public member; shutdown and disposal are both routed through
	/// its Run methods.
	/// </summary>
	private readonly StateGuard<SocketChannel> _call;
	private bool _isDisposed;
	private Socket _socket;
	/// <summary>
	/// One event-args object per direction, reused for every call; its UserToken carries the
	/// pending TaskCompletionSource while an operation is in flight.
	/// </summary>
	private SocketAsyncEventArgs _receiveEventArgs;
	private SocketAsyncEventArgs _sendEventArgs;
	/// <summary>
	/// The last task source handed out per direction, kept so that NotifyWaitersOfDispose can
	/// cancel a caller still awaiting it.
	/// </summary>
	private TaskCompletionSource<int> _receiveTaskCompletionSource;
	private TaskCompletionSource<int> _sendTaskCompletionSource;

	public SocketChannel(Socket socket)
	{
		if (socket == null) throw new ArgumentNullException(nameof(socket));
		_socket = socket;
		_isDisposed = false;
		_receiveEventArgs = CreateSocketAsyncEventArgs();
		_sendEventArgs = CreateSocketAsyncEventArgs();
		_call = new StateGuard<SocketChannel>();
		_receiveTaskCompletionSource = null;
		_sendTaskCompletionSource = null;
	}

	private SocketAsyncEventArgs CreateSocketAsyncEventArgs()
	{
		var eventArgs = new SocketAsyncEventArgs();
		eventArgs.UserToken = null;
		// Completed is raised only for operations that finish asynchronously; synchronous
		// completions are forwarded by PerformOperation.
		eventArgs.Completed += CompletionBegin;
		return eventArgs;
	}

	protected virtual void Dispose(bool disposing)
	{
		// When called with false, nothing is released here.
		if (!disposing)
		{
			return;
		}

		// Order is socket, then receive args, then send args, and finally cancelling the stored
		// task sources.
		FuncUtils.WithExceptionGuard(() =>
		{
			((IDisposable)_socket).Dispose();
			_socket = null;
		});
		FuncUtils.WithExceptionGuard(() =>
		{
			_receiveEventArgs.Dispose();
			_receiveEventArgs = null;
		});
		FuncUtils.WithExceptionGuard(() =>
		{
			_sendEventArgs.Dispose();
			_sendEventArgs = null;
		});
		NotifyWaitersOfDispose();
	}

	private void DisposeWithoutDisposing()
	{
		// A repeated call does not release anything again; it only re-cancels any stored task
		// sources.
		if (_isDisposed)
		{
			NotifyWaitersOfDispose();
			return;
		}
		Dispose(true);
		_isDisposed = true;
	}

	protected virtual Task ShutdownSocket()
	{
		try
		{
			// Only the sending direction is closed, so data can still be received after this call.
			_socket.Shutdown(SocketShutdown.Send);
		}
		catch (SocketException x)
		{
			var socketErrorCode = Defaults2.GetErrorCode(x);
			// Reset, not-a-socket and aborted errors are swallowed, treating the connection as
			// already gone; any other socket error is rethrown.
			if (socketErrorCode != (int)SocketError.ConnectionReset &&
					socketErrorCode != (int)SocketError.NotSocket &&
					socketErrorCode != (int)SocketError.ConnectionAborted)
			{
				throw;
			}
		}

		return CompletedTasks.Completed;
	}

	private void PerformOperation(TaskCompletionSource<int> tcs, ArraySegment<byte> buffer, Func<Socket, SocketAsyncEventArgs, bool> func, SocketAsyncEventArgs eventArgs)
	{
		var actualEventArgs = eventArgs;

		var actualEventArgsArray = buffer.Array;
#pragma warning disable CA1062
		var actualEventArgsOffset = buffer.Offset;
		var actualEventArgsCount = buffer.Count;
#pragma warning restore CA1062
		actualEventArgs.SetBuffer(actualEventArgsArray, actualEventArgsOffset, actualEventArgsCount);
		// The token is set before the operation starts so that CompletionBegin can find the task
		// source even if completion happens immediately.
		eventArgs.UserToken = tcs;

		// ReceiveAsync/SendAsync return false when the operation completed synchronously, in which
		// case Completed is not raised, so the handler is called here on the current thread.
		if (!func(_socket, eventArgs))
			CompletionBegin(eventArgs, eventArgs);
	}

	/// <summary>
	/// Static, because it needs nothing but the event args: a non-Success SocketError becomes a
	/// SocketException with that code, success yields BytesTransferred, and an
	/// ObjectDisposedException cancels the task.
	/// </summary>
	private static void CompletionBegin(object sender, SocketAsyncEventArgs socketAsyncEventArgs)
	{
		Exception exception = null;
		int? value = null;
		TaskCompletionSource<int> tcs = null;
		var isDisposed = false;
		try
		{
			tcs = (TaskCompletionSource<int>)socketAsyncEventArgs.UserToken;
			if (socketAsyncEventArgs.SocketError != SocketError.Success)
			{
				exception = new SocketException((int)socketAsyncEventArgs.SocketError);
			}
			else
			{
				value = socketAsyncEventArgs.BytesTransferred;
			}
		}
		catch (ObjectDisposedException)
		{
			isDisposed = true;
		}
		catch (Exception ex)
		{
			exception = ex;
		}
		finally
		{
			try
			{
				// Cleared before completing so the reused args no longer reference a finished task
				// source when the next operation starts.
				socketAsyncEventArgs.UserToken = null;
				if (isDisposed)
				{
					tcs.TrySetCanceled();
				}
				else if (exception != null)
				{
					tcs.TrySetException(exception);
				}
				else
				{
					tcs.TrySetResult(value.Value);
				}
			}
			catch (ObjectDisposedException ex)
			{
				// whenever socket disposed
				tcs.TrySetException(ex);
			}
			catch (Exception ex)
			{
				tcs.TrySetException(ex);
			}
		}
	}

	/// <summary>
	/// Notificate all waiters about dispose method call
	/// </summary>
	private void NotifyWaitersOfDispose()
	{
		var receiveTaskCompletionSource = _receiveTaskCompletionSource;
		if (receiveTaskCompletionSource != null)
			receiveTaskCompletionSource.TrySetCanceled();

		var sendTaskCompletionSource = _sendTaskCompletionSource;
		if (sendTaskCompletionSource != null)
			sendTaskCompletionSource.TrySetCanceled();
	}

	public override string ToString()
	{
		_call.Enter();
		return StringFormatter.Format("Channel Info: {0}",
		                     new object[] { _call });
	}

	public virtual Task<int> WriteAsync(ArraySegment<byte> buffer)
	{
		_call.Enter();

		// A new source per call; it is also stored in the field so disposal can cancel it.
		var tcs = new TaskCompletionSource<int>();
		_receiveTaskCompletionSource = tcs;
		PerformOperation(tcs, buffer, ReceiveFunc, _receiveEventArgs);
		return tcs.Task;
	}

	public virtual Task<int> ReadAsync(ArraySegment<byte> buffer)
	{
		_call.Enter();
		_call.EnsureNotShutdown();

		var tcs = new TaskCompletionSource<int>();
		_sendTaskCompletionSource = tcs;
		PerformOperation(_sendTaskCompletionSource, buffer, SendFunc, _sendEventArgs);
		return tcs.Task;
	}

	public virtual Task FlushAsync()
	{
		_call.Enter();
		return ShutdownInternal();
	}

	private Task ShutdownInternal() => _call.RunShutdown(ShutdownSocket);

	private static readonly Func<Socket, SocketAsyncEventArgs, bool> ReceiveFunc = (s, a) => s.ReceiveAsync(a);
	private static readonly Func<Socket, SocketAsyncEventArgs, bool> SendFunc = (s, a) => s.SendAsync(a);

	Optional<ISocketWrapper> ISocketProvider.StreamHandle2 => Optional<ISocketWrapper>.None;
	Optional<Socket> ISocketProvider.SocketHandle2 => (Optional<Socket>)_socket;

	/// <summary>
	/// Blocks the calling thread until the asynchronous disposal sequence has finished.
	/// </summary>
	public void Dispose() => DisposeAsync().AsTask().Wait();

#pragma warning disable 1591
	public ValueTask DisposeAsync() => DisposeAsyncInternal();

	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA2000:Dispose objects before losing scope", Justification = "Disposing of not used resources, after async is finished.")]
	private async ValueTask DisposeAsyncInternal()
	{
		try
		{
			// Shutdown runs before disposal; any exception from either step is swallowed by the
			// surrounding catch.
			await FuncUtils.WithTaskExceptionGuard(ShutdownInternal).ConfigureAwait(false);
			await FuncUtils.WithTaskExceptionGuard(() => _call.RunDispose(() =>
			{
				// Resources are released inside RunDispose; the task returned is already complete.
				DisposeWithoutDisposing();
				return CompletedTasks.Completed;
			})).ConfigureAwait(false);
		}
		catch (Exception)
		{
		}
	}
#pragma warning restore 1591
}
