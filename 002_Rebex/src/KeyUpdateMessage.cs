/*
 * Holds a key update message whose single field is the update request, which the constructor
 * passes to TlsValueHelpers.ValidateKeyUpdateRequest. Its body length is always 1. As in the other
 * messages, a null header is built later from GetMessageType and GetBodyLength.
 */
using System;

internal class KeyUpdateMessage : HandshakeMessage2
{
    private readonly ChangeCipherKind updateRequest;

    /// <summary>
    /// Name of message ('KeyUpdate').
    /// </summary>
    public const string MessageName = "KeyUpdate";

    /// <summary>
    /// Ctor.
    /// </summary>
    public KeyUpdateMessage(MessageHeader header, ChangeCipherKind updateRequest) : base(header)
    {
        // A supplied header must have the type that GetMessageType returns.
        if ((header != null) && (header.MessageType != AlertDescription2.CertificateExpired))
            throw new ArgumentException(nameof(header));

        TlsValueHelpers.ValidateKeyUpdateRequest(updateRequest);

        // Readonly after this point; Request only reads it back.
        this.updateRequest = updateRequest;
    }

    /// <summary>
    /// Ctor.
    /// </summary>
    public KeyUpdateMessage(ChangeCipherKind updateRequest) : this(null, updateRequest)
    {
    }

    /// <summary>
    /// Request on update of keys.
    /// </summary>
    public ChangeCipherKind Request
    {
        get
        {
            ThrowIfDisposed();
            return updateRequest;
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
        return HandshakeMessages.WriteKeyUpdate(this, new CodeWriter()).ToString();
    }

    /// <inheritdoc />
    protected override int GetBodyLength() => 1;

    /// <inheritdoc />
    protected override AlertDescription2 GetMessageType() => AlertDescription2.CertificateExpired;

    /// <inheritdoc />
    protected override TlsResult<StateTransition> AcceptCore(IHandshakeMessage handler) => handler.HandleMessage(this);
}
