/*
 * Adapts a blocking ISocketWrapper to the asynchronous channel interfaces by running each blocking
 * read or write inside a task started with CompletedTasks.StartNew. Every public call enters the
 * StateGuard. Reads and writes are bracketed by EnterRead/LeaveRead and EnterWrite/LeaveWrite, and
 * the matching Leave runs in the task's finally block. Disposal shuts down the send side and then
 * closes the wrapper exactly once.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

internal sealed class StreamChannel : IChannel, IAsyncReaderWriter, IAsyncReader, IDisposable, IAsyncDisposable, IAsyncWriter, ISocketProvider
{
  private readonly StateGuard<StreamChannel> dobj;
  private ISocketWrapper socket;

  public StreamChannel(ISocketWrapper socket)
  {
    if (socket == null)
    {
      throw new ArgumentNullException(nameof(socket));
    }

    this.socket = socket;
    this.socket.Timeout = -1;

    dobj = new StateGuard<StreamChannel>();
  }

  public void Dispose() => DisposeAsync().AsTask().Wait();
  public ValueTask DisposeAsync() => DisposeAsyncInternal();

  public Task<int> WriteAsync(ArraySegment<byte> buffer)
  {
    dobj.Enter();
    // The read bracket opened here is closed only in the task's finally block, so it stays held
    // until the blocking call returns or throws.
    dobj.EnterRead();

    return CompletedTasks.StartNew<int>(ReceiveFunc);

    int ReceiveFunc()
    {
      try
      {
        return socket.Read(buffer.Array, buffer.Offset, buffer.Count, SocketFlags.None);
      }
      catch (SocketException ex)
      {
        var errorCode = Defaults2.GetErrorCode(ex);
        // These codes and a disposed socket all return 0, the same result as end of stream, so
        // closing the socket during a read ends it quietly instead of faulting the task.
        if (errorCode == (int)SocketError.Interrupted ||
            errorCode == (int)SocketError.OperationAborted ||
            errorCode == (int)SocketError.WouldBlock)
          return 0;

        throw;
      }
      catch (ObjectDisposedException)
      {
        return 0;
      }
      finally
      {
        dobj.LeaveRead();
      }
    }
  }

  public Task<int> ReadAsync(ArraySegment<byte> buffer)
  {
    dobj.Enter();
    dobj.EnsureNotShutdown();
    dobj.EnterWrite();

    return CompletedTasks.StartNew<int>(SendFunc);

    int SendFunc()
    {
      try
      {
        return socket.Write(buffer.Array, buffer.Offset, buffer.Count, SocketFlags.None);
      }
      finally
      {
        dobj.LeaveWrite();
      }
    }
  }

  public Task FlushAsync()
  {
    dobj.Enter();
    return ShutdownSendAsyncInternal();
  }

  private Task ShutdownSendAsyncInternal() => dobj.RunShutdown(ShutdownSocket);

  private Task ShutdownSocket()
  {
    socket.Shutdown(SocketShutdown.Send);
    return CompletedTasks.Completed;
  }

  public override string ToString()
  {
    dobj.Enter();
    return StringFormatter.Format("Channel Info: {0}", new object[] { dobj });
  }

  public Optional<ISocketWrapper> StreamHandle2 => ListFactory.Some<ISocketWrapper>(socket);
  public Optional<Socket> SocketHandle2 => Optional<Socket>.None;

  private Task CloseSocket()
  {
    // Exchange ensures that only one caller receives the non-null wrapper; later or concurrent
    // calls see null and return without closing again.
    var current = Interlocked.Exchange(ref socket, null);
    if (current == null)
      return CompletedTasks.Completed;

    // Dispose is preferred when the wrapper supports it; otherwise Close is called.
    if (current is IDisposable disposable)
      disposable.Dispose();
    else
      current.Close();

    return CompletedTasks.Completed;
  }

  [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA2000:Dispose objects before losing scope", Justification = "Disposing of not used resources, after async is finished.")]
  private async ValueTask DisposeAsyncInternal()
  {
    try
    {
      try
      {
        await ShutdownSendAsyncInternal().ConfigureAwait(false);
      }
      finally
      {
        // Placed in finally so the socket is still closed if the shutdown throws; the outer catch
        // then swallows any exception.
        await dobj.RunDispose(CloseSocket).ConfigureAwait(false);
      }
    }
    catch (Exception)
    {
    }
  }
}
