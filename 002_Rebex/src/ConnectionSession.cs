/*
 * Holds the sender, the timed receiver and the handshake channel for one connection, and hands
 * each out through a property that checks for disposal first. DisposeAsync and Dispose both run
 * ShutdownAsync, which disposes the three parts and then marks the session disposed. After that,
 * every property getter throws. Subclasses can override ShutdownAsync and EnsureNotDisposed.
 */
using System;
using System.Threading.Tasks;

/// <seealso cref="System.IAsyncDisposable" />
internal class ConnectionSession : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Stays false until ShutdownAsync has disposed all three parts.
    /// </summary>
    private bool _disposed;
    private readonly IAsyncReaderWriter _senderContext;

    private readonly ITimedReader _receiverContext;

	private readonly IHandshakeChannel _handshakeController;

	/// <summary>
	/// Initializes a new instance of the <see cref="ConnectionSession"/> class.
	/// </summary>
	/// <param name="senderContext">The sender.</param>
	/// <param name="receiverContext">The receiver.</param>
	/// <param name="handshakeController">The handshake controller.</param>
	/// <exception cref="ArgumentNullException">
	/// sender
	/// or
	/// receiver
	/// or
	/// handshakeController
	/// </exception>
	public ConnectionSession(
        IAsyncReaderWriter senderContext, 
        ITimedReader receiverContext,
		IHandshakeChannel handshakeController)
    {
        if (senderContext == null)
            throw new ArgumentNullException("sender");

        if (receiverContext == null)
            throw new ArgumentNullException("receiver");

        if (handshakeController == null)
            throw new ArgumentNullException("handshakeController");

        this._senderContext = senderContext;
        this._receiverContext = receiverContext;
        this._disposed = false;
		this._handshakeController = handshakeController;
	}

    public IAsyncReaderWriter Sender
    {
        get
        {
            this.EnsureNotDisposed();
            return this._senderContext;
        }
    }

    public ITimedReader Receiver
    {
        get
        {
            this.EnsureNotDisposed();
            return this._receiverContext;
        }
    }

	public IHandshakeChannel HandshakeController
	{
		get
		{
			this.EnsureNotDisposed();
			return this._handshakeController;
		}
	}

	public async ValueTask DisposeAsync()
	{
        await this.ShutdownAsync().ConfigureAwait(false);
	}

	public void Dispose()
    {
        // Blocks the calling thread until the asynchronous shutdown finishes; a failure comes out
        // wrapped in an AggregateException from Wait.
        this.DisposeAsync().AsTask().Wait();
    }

    protected virtual async Task ShutdownAsync()
	{
        // The parts are disposed one after another: sender, then receiver, then handshake channel.
        await this._senderContext.DisposeAsync().ConfigureAwait(false);
        await this._receiverContext.DisposeAsync().ConfigureAwait(false);
        await this._handshakeController.DisposeAsync().ConfigureAwait(false);

        // Set only after all three disposals succeed, so if one throws, the later parts stay
        // undisposed and the properties still return them.
        this._disposed = true;
	}

	protected virtual void EnsureNotDisposed()
    {
        // Passes the runtime type, so a subclass is reported under its own type.
        if (this._disposed)
            ExceptionHelper.ThrowDisposed(this.GetType());
    }
}
