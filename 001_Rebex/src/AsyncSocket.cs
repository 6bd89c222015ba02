/*
 * Wraps a Socket so that receives complete through a callback while sends stay blocking.
 * ReceiveAsync records the callback and starts a receive on a single reusable
 * SocketAsyncEventArgs. The result reaches OnReceiveCompleted, either from the Completed event or
 * by a direct call when the receive finishes at once. CompleteReceive then clears the pending
 * state and calls the callback. Only one receive may be outstanding at a time; the pending flag is
 * checked under a lock on the wrapped socket.
 */
using System.Net.Sockets;
internal class AsyncSocket
{
    private readonly Socket                socket;
    private readonly SocketAsyncEventArgs  receiveArgs;
    /// <summary>
    /// Set while a receive is in flight; a second ReceiveAsync call while it is true throws.
    /// </summary>
    private bool                           receivePending;
    private System.Action<System.Net.Sockets.SocketException, int> receiveCallback;
    public AsyncSocket(Socket socket)
    {
        this.socket = socket;
        this.receiveArgs = new SocketAsyncEventArgs();
        this.receiveArgs.Completed += OnReceiveCompleted;
    }
    public System.Net.EndPoint LocalEndPoint { get { return socket.LocalEndPoint; } }
    public System.Net.EndPoint RemoteEndPoint { get { return socket.RemoteEndPoint; } }
    public void Send(byte[] buffer, int offset, int count)
    {
        socket.Send(buffer, offset, count, System.Net.Sockets.SocketFlags.None);
    }
    private void CompleteReceive(System.Net.Sockets.SocketException error, int bytesTransferred)
    {
        // The state is cleared before the callback runs, so the callback can start the next
        // receive without hitting the pending check.
        System.Action<System.Net.Sockets.SocketException, int> callback = receiveCallback;
        receiveCallback = null;
        receivePending = false;
        callback(error, bytesTransferred);
    }
    private void OnReceiveCompleted(object sender, System.Net.Sockets.SocketAsyncEventArgs args)
    {
        int bytesTransferred = receiveArgs.BytesTransferred;
        do
        {
            // A SocketError of 0 is Success; any other value is turned into a SocketException
            // carrying that code.
            if ((int)args.SocketError == 0)
                break;
            CompleteReceive(new System.Net.Sockets.SocketException((int)args.SocketError), bytesTransferred);
            return;
        } while(( false));
        CompleteReceive(null, bytesTransferred);
    }
    public void ReceiveAsync(byte[] buffer, int offset, int count, System.Action<System.Net.Sockets.SocketException, int> callback)
    {
        Socket                             l = socket;
        System.Net.Sockets.SocketException error = null;
        lock (l)
        {
            if (receivePending)
                throw new System.InvalidOperationException("Receive operation is already pending.");
            receivePending = true;
            receiveCallback = callback;
            receiveArgs.SetBuffer(buffer, offset, count);
            try
            {
                // ReceiveAsync returns false when the operation finished synchronously, and in
                // that case Completed is not raised, so the handler is called directly.
                if (!socket.ReceiveAsync(receiveArgs))
                {
                    OnReceiveCompleted(socket, receiveArgs);
                }
            }
            catch (System.ObjectDisposedException)
            {
                // Receiving on a disposed socket, for example after Close, is reported to the
                // callback as a Shutdown error rather than thrown.
                error = new System.Net.Sockets.SocketException((int)SocketError.Shutdown);
            }
            catch (System.Net.Sockets.SocketException socketException)
            {
                error = socketException;
            }
            catch (System.Exception)
            {
                // Any other exception is reported with code -1, so the callback always receives a
                // SocketException.
                error = new System.Net.Sockets.SocketException(-1);
            }
        }
        // When the receive failed to start, the callback runs after the lock is released and
        // reports 0 bytes.
        if (error != null)
            CompleteReceive(error, 0);
    }
    public void Shutdown(System.Net.Sockets.SocketShutdown how)
    {
        socket.Shutdown(how);
    }
    public void Close()
    {
        // The event args are disposed as well, so this instance cannot receive again.
        socket.Dispose();
        receiveArgs.Dispose();
    }
}
