/*
 * Holds a channel's sender, receiver and handshake controller together and owns their disposal.
 * Once disposal completes, each accessor throws an object-disposed error, and synchronous Dispose
 * runs the same asynchronous path.
 */
using System;
using System.Threading.Tasks;


internal class ChannelSession : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Set only after all three components have finished disposing, so the accessors keep working
    /// while disposal is in progress or if a component's DisposeAsync throws.
    /// </summary>
    private       bool          disposed = false;
    private readonly IChannelReader sender;
    private readonly IMessageReceiver receiver;
    private readonly DataFlowEntry handshakeController;


    public ChannelSession(
        IChannelReader sender,
        IMessageReceiver receiver,
        DataFlowEntry handshakeController)
    {
        if (sender is null)
            throw new ArgumentNullException(nameof(sender));

        if (receiver is null)
            throw new ArgumentNullException(nameof(receiver));

        if (handshakeController is null)
            throw new ArgumentNullException(nameof(handshakeController));

        this.sender         = sender;
        this.receiver       = receiver;
        this.handshakeController = handshakeController;
    }


    public IChannelReader Sender
    {
        get
        {
            ThrowIfDisposed();

            return sender;
        }
    }


    public IMessageReceiver Receiver
    {
        get
        {
            ThrowIfDisposed();

            return receiver;
        }
    }


    public DataFlowEntry HandshakeController
    {
        get
        {
            ThrowIfDisposed();

            return handshakeController;
        }
    }


    public async ValueTask DisposeAsync()
    {
        await DisposeCoreAsync().ConfigureAwait(false);
    }


    /// <summary>
    /// Blocks the calling thread until DisposeAsync finishes; Task.Wait wraps any failure in an
    /// AggregateException.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().Wait();
    protected virtual async Task DisposeCoreAsync()
    {
        // Components are disposed one after another: sender, then receiver, then handshake
        // controller. An exception stops the remaining ones.
        await sender.DisposeAsync().ConfigureAwait(false);
        await receiver.DisposeAsync().ConfigureAwait(false);
        await handshakeController.DisposeAsync().ConfigureAwait(false);

        disposed = true;
    }
    protected virtual void ThrowIfDisposed()
    {
        // Returns normally while the session is live; otherwise ThrowHelper raises the error for
        // the runtime type.
        if (!disposed)
            return;

        ThrowHelper.ThrowObjectDisposed(GetType());
    }
}
