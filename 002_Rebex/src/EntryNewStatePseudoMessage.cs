/// <summary>
/// Represents pseudo message that causes Handshake protocol entry into current state.
/// </summary>
internal class EntryNewStatePseudoMessage : HandshakeMessage2
{
    private const string Name = "EntryNewStatePseudoMessage";

    private Optional<StateTransition> newState;

    /// <summary>
    /// Ctor.
    /// </summary>
    public EntryNewStatePseudoMessage(Optional<StateTransition> newState)
    {
        // A null Optional becomes None, so NewState is never null.
        NewState = newState ?? Optional<StateTransition>.None;
    }

    /// <summary>
    /// Ctor.
    /// </summary>
    private EntryNewStatePseudoMessage() : this(Optional<StateTransition>.None)
    {
    }

    /// <summary>
    /// State entered with this message.
    /// </summary>
    public Optional<StateTransition> NewState
    {
        get => newState;
        private set => newState = value;
    }

    /// <inheritdoc />
    public override bool IsPseudoMessage
    {
        get
        {
            ThrowIfDisposed();
            return true;
        }
    }

    /// <summary>
    /// Singleton instance.
    /// </summary>
    public static EntryNewStatePseudoMessage Instance => singleton;

    /// <inheritdoc />
    public override string GetName()
    {
        ThrowIfDisposed();
        return Name;
    }

    /// <inheritdoc />
    protected override int GetBodyLength() => 0;

    /// <inheritdoc />
    protected override AlertDescription2 GetMessageType() => AlertDescription2.NoRenegotiation;

    /// <inheritdoc />
    protected override TlsResult<StateTransition> AcceptCore(IHandshakeMessage handler) => handler.HandleMessage(this);

    /// <summary>
    /// Declared last, yet as a static field initializer it is assigned before Instance is first
    /// read.
    /// </summary>
    private static readonly EntryNewStatePseudoMessage singleton = new EntryNewStatePseudoMessage();
}
