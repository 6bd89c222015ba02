using System;

/// <summary>
/// Represents single handshake message in handshake protocol.
/// </summary>
internal abstract class HandshakeMessage2 : IDisposable
{
    private bool wasDisposed;
    private MessageHeader handshakeHeader;
    private DataBuffer<byte> payload;

    /// <summary>
    /// Returns name of the message.
    /// </summary>
    public abstract string GetName();

    /// <summary>
    /// Intended to be implemented by derived classes, as length differs between them.
    /// </summary>
    protected abstract int GetBodyLength();

    /// <summary>
    /// Intended to be implemented by derived classes, as derived class knows its actual type.
    /// </summary>
    protected abstract AlertDescription2 GetMessageType();

    /// <summary>
    /// Dispatches this message to the matching handler method.
    /// </summary>
    protected abstract TlsResult<StateTransition> AcceptCore(IHandshakeMessage handler);

    /// <summary>
    /// Ctor.
    /// </summary>
    protected HandshakeMessage2(MessageHeader handshakeHeader)
    {
        // A null header is created lazily in Header from the subclass's type and body length.
        this.handshakeHeader = handshakeHeader;
        wasDisposed = false;
    }

    /// <summary>
    /// Ctor.
    /// </summary>
    protected HandshakeMessage2() : this(null)
    {
    }

    /// <summary>
    /// Stores header of handshake message.
    /// </summary>
    public MessageHeader Header
    {
        get
        {
            ThrowIfDisposed();
            if (handshakeHeader == null)
                handshakeHeader = CreateHeader();
            return handshakeHeader;
        }
    }

    /// <summary>
    /// Raw bytes of the message. Setting it updates the header's length bytes.
    /// </summary>
    public virtual DataBuffer<byte> Payload
    {
        get
        {
            ThrowIfDisposed();
            return payload;
        }
        set
        {
            ThrowIfDisposed();
            payload = value;
            // Assigning a payload reads Header, which may create it, and copies the first four
            // bytes into it.
            UpdateHeaderLengthBytes();
        }
    }

    /// <summary>
    /// Data of the message.
    /// </summary>
    public virtual DataBuffer<byte> Data
    {
        get
        {
            ThrowIfDisposed();
            return Payload;
        }
    }

    /// <summary>
    /// Pseudo messages are implementation-supporting entities. They are neither send nor received by underlying layer.
    /// </summary>
    public virtual bool IsPseudoMessage
    {
        get
        {
            ThrowIfDisposed();
            return false;
        }
    }

    /// <summary>
    /// Marks this instance as disposed.
    /// </summary>
    public void Dispose()
    {
        // Subclass cleanup runs first, while ThrowIfDisposed still passes; a second call runs
        // Dispose(true) again.
        Dispose(true);
        wasDisposed = true;
    }

    /// <summary>
    /// Passes this message to given handler.
    /// </summary>
    public virtual TlsResult<StateTransition> Accept(IHandshakeMessage connectionState)
    {
        ThrowIfDisposed();
        if (connectionState == null)
            throw new ArgumentNullException(nameof(connectionState));

        return AcceptCore(connectionState);
    }

    /// <summary>
    /// Gets supported TLS version of the message, if any.
    /// </summary>
    public virtual Optional<ProtocolVersion> GetSupportedVersions() => Optional<ProtocolVersion>.None;

    /// <summary>
    /// Returns string representation of this instance.
    /// </summary>
    public override string ToString()
    {
        ThrowIfDisposed();
        return GetName();
    }

    /// <summary>
    /// As this class is abstract, this is only possibility to synthetize header from this.
    /// </summary>
    protected virtual MessageHeader CreateHeader()
    {
        ThrowIfDisposed();
        return new MessageHeader(GetMessageType(), (Uint24)GetBodyLength());
    }

    /// <summary>
    /// Derived classes can override this to execute custom disposal.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
    }

    /// <summary>
    /// Ensures that regular properties are not accessed after Dispose was invoked on this instance.
    /// </summary>
    protected virtual void ThrowIfDisposed()
    {
        if (wasDisposed)
            ExceptionHelper.ThrowDisposed(GetType());
    }

    private void UpdateHeaderLengthBytes()
    {
        // A non-empty payload must hold at least four bytes, its type byte and three length bytes;
        // an empty payload clears them.
        Header.LengthBytes = payload.IsEmpty ? DataBuffer<byte>.Empty : payload.Slice(0, 4);
    }
}
