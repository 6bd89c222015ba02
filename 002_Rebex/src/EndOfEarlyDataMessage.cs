using System;

/// <summary>
/// Represents empty EndOfEarlyData message.
/// </summary>
internal class EndOfEarlyDataMessage : HandshakeMessage2
{
    /// <summary>
    /// Ctor.
    /// </summary>
    public EndOfEarlyDataMessage(MessageHeader header) : base(header)
    {
        if ((header != null) && (header.MessageType != AlertDescription2.RecordOverflow))
            throw new ArgumentException(nameof(header));
    }

    /// <summary>
    /// Ctor.
    /// </summary>
    public EndOfEarlyDataMessage() : this(null)
    {
    }

    /// <summary>
    /// Message Name.
    /// </summary>
    public override string GetName()
    {
        ThrowIfDisposed();
        return "EndOfEarlyData";
    }

    /// <inheritdoc />
    protected override int GetBodyLength() => 0;

    /// <inheritdoc />
    protected override AlertDescription2 GetMessageType() => AlertDescription2.RecordOverflow;

    /// <inheritdoc />
    protected override TlsResult<StateTransition> AcceptCore(IHandshakeMessage handler) => handler.HandleMessage(this);
}
