/// <summary>
/// Represents state of ClientDisconnectedMessage.
/// </summary>
internal class ClientDisconnectedPseudoMessage : HandshakeMessage2
{
    /// <inheritdoc />
    public override bool IsPseudoMessage
    {
        get
        {
            ThrowIfDisposed();
            // Always true, so this is a pseudo message that the underlying layer neither sends nor
            // receives. Its body length is 0.
            return true;
        }
    }

    /// <inheritdoc />
    public override string GetName()
    {
        ThrowIfDisposed();
        // The same fixed name is returned for every instance, after the usual disposal check.
        return "ClientDisconnected";
    }

    /// <inheritdoc />
    protected override TlsResult<StateTransition> AcceptCore(IHandshakeMessage handler) => handler.HandleMessage(this);

    /// <inheritdoc />
    protected override int GetBodyLength() => 0;

    /// <inheritdoc />
    protected override AlertDescription2 GetMessageType() => AlertDescription2.InsufficientSecurity;
}
