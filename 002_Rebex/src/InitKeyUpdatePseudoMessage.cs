/// <summary>
/// Represents Initialization of key updating.
/// </summary>
internal class InitKeyUpdatePseudoMessage : HandshakeMessage2
{
    /// <inheritdoc />
    public override bool IsPseudoMessage
    {
        get
        {
            ThrowIfDisposed();
            // Always true: this pseudo message only drives the handler through AcceptCore, and its
            // body length is zero.
            return true;
        }
    }

    /// <inheritdoc />
    public override string GetName()
    {
        ThrowIfDisposed();
        // The same fixed name is returned for every instance, after the disposal check.
        return "InitKeyUpdatePseudoMessage";
    }

    /// <inheritdoc />
    protected override TlsResult<StateTransition> AcceptCore(IHandshakeMessage handler) => handler.HandleMessage(this);

    /// <inheritdoc />
    protected override int GetBodyLength() => 0;

    /// <inheritdoc />
    protected override AlertDescription2 GetMessageType() => AlertDescription2.UnsupportedExtension;
}
