/*
 * Holds the verify data of a Finished message. The constructor accepts either a header whose type
 * matches GetMessageType or none, and it rejects empty verify data. The body length is just the
 * size of the verify data, so 32 bytes of verify data give a built header length of 32.
 */
using System;

/// <summary>
/// Represents TLS Finished message.
/// </summary>
internal class FinishedMessage : HandshakeMessage2
{
    /// <summary>
    /// Name of message ('Finished').
    /// </summary>
    public const string MessageName = "Finished";

    [Persisted]
    private DataBuffer<byte> verifyData;

    /// <summary>
    /// Ctor.
    /// </summary>
    public FinishedMessage(MessageHeader header, DataBuffer<byte> verifyData) : base(header)
    {
        // A null header lets the base class build one from GetMessageType and GetBodyLength when
        // Header is first read.
        if ((header != null) && (header.MessageType != AlertDescription2.CertificateRevoked))
            throw new ArgumentException(nameof(header));

        // Empty verify data is refused, so a Finished body is never zero-length.
        if (verifyData.IsEmpty)
            throw new ArgumentException(nameof(verifyData));

        this.verifyData = verifyData;
    }

    /// <summary>
    /// Ctor.
    /// </summary>
    public FinishedMessage(DataBuffer<byte> verifyData) : this(null, verifyData)
    {
    }

    /// <summary>
    /// Computed authentication code from previously sent messages.
    /// </summary>
    public DataBuffer<byte> VerifyData
    {
        get
        {
            ThrowIfDisposed();
            return verifyData;
        }
    }

    /// <inheritdoc />
    public override string GetName()
    {
        ThrowIfDisposed();
        return MessageName;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        ThrowIfDisposed();
        return HandshakeMessages.WriteFinished(this, new CodeWriter()).ToString();
    }

    /// <inheritdoc />
    protected override int GetBodyLength() => VerifyData.Count;

    /// <inheritdoc />
    protected override AlertDescription2 GetMessageType() => AlertDescription2.CertificateRevoked;

    /// <inheritdoc />
    protected override TlsResult<StateTransition> AcceptCore(IHandshakeMessage handler) => handler.HandleMessage(this);
}
