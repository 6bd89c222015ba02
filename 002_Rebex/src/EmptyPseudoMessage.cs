using System;

/// <summary>
/// Represents pseudo messages that need specific number of input bytes.
/// </summary>
internal class EmptyPseudoMessage : HandshakeMessage2
{
    private readonly int requiredBytesForFullMessage;

    /// <summary>
    /// Ctor.
    /// </summary>
    public EmptyPseudoMessage() : this(0)
    {
    }

    /// <summary>
    /// Ctor.
    /// </summary>
    public EmptyPseudoMessage(int requiredBytesForFullMessage)
    {
        // Zero is allowed and used by Empty; negative counts are refused.
        if (requiredBytesForFullMessage < 0)
            throw new ArgumentOutOfRangeException("requiredBytesForFullMessage");

        this.requiredBytesForFullMessage = requiredBytesForFullMessage;
    }

    /// <summary>
    /// Number of required bytes for fully functioning virtual message.
    /// </summary>
    public int RequiredBytes
    {
        get
        {
            ThrowIfDisposed();
            return requiredBytesForFullMessage;
        }
    }

    /// <inheritdoc />
    public override string GetName()
    {
        ThrowIfDisposed();
        return "EmptyPseudoMessage";
    }

    /// <inheritdoc />
    protected override int GetBodyLength() => RequiredBytes;

    /// <inheritdoc />
    protected override AlertDescription2 GetMessageType() => AlertDescription2.InternalError;

    /// <inheritdoc />
    protected override TlsResult<StateTransition> AcceptCore(IHandshakeMessage handler)
    {
        // Handing this marker to a handler is always an error.
        throw new InvalidOperationException();
    }

    /// <summary>
    /// Singleton instance (does not need any extra bytes).
    /// </summary>
    public static readonly EmptyPseudoMessage Empty = new EmptyPseudoMessage();
}
