using System.Runtime.Serialization;

/// <summary>
/// Represents an exception that is thrown when the connection is closed unexpectedly or
/// the TCP socket is closed without a close notify alert.
/// </summary>
internal class TlsReceiveClosedException : TlsProtocolException
{
    /// <summary>
    /// No alert is attached, because the peer closed the stream and an alert could not be
    /// delivered.
    /// </summary>
    public TlsReceiveClosedException() : base(TlsMessages.ReceiveChannelClosedMessage, Optional<TlsAlert2>.nen) { }
    public TlsReceiveClosedException(string message) : base(message, Optional<TlsAlert2>.nen) { }
    public TlsReceiveClosedException(string message, System.Exception innerException) : base(message, innerException, Optional<TlsAlert2>.nen) { }
    protected TlsReceiveClosedException(SerializationInfo info, StreamingContext context)
        : base(info, context) { }

    /// <summary>
    /// Marks a closed receive channel with the Waiting category, unlike the base Idle category.
    /// </summary>
    public override MessageState ErrorCategory { get { return MessageState.Waiting; } }
}
