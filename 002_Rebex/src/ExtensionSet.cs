/// <summary>
/// Immutable holder that pairs raw bytes with either a typed handshake message or only its header.
/// The constructor taking a typed message also derives Extensions from that message's Header. The
/// header-only constructor leaves TypedExtensions empty. Both replace a null Optional with None, so
/// neither property is null after construction.
/// </summary>
internal class ExtensionSet<TMessage> where TMessage : HandshakeMessage2
{
    private Optional<MessageHeader> extensions;
    private Optional<TMessage> typedExtensions;
    private DataBuffer<byte> rawData;

    public ExtensionSet(Optional<TMessage> typedExtensions, DataBuffer<byte> rawData)
    {
        if ((object)typedExtensions == null)
        {
            typedExtensions = Optional<TMessage>.None;
        }

        TypedExtensions = typedExtensions;
        // Map yields None when no typed message is given, so both Optionals stay empty together.
        Extensions = OptionalExtensions.Map<TMessage, MessageHeader>(typedExtensions, message => message.Header);
        RawData = rawData;
    }

    public ExtensionSet(Optional<MessageHeader> extensions, DataBuffer<byte> rawData)
    {
        if ((object)extensions == null)
        {
            extensions = Optional<MessageHeader>.None;
        }

        Extensions = extensions;
        TypedExtensions = Optional<TMessage>.None;
        RawData = rawData;
    }

    public Optional<MessageHeader> Extensions
    {
        get
        {
            return extensions;
        }

        private set
        {
            extensions = value;
        }
    }

    public Optional<TMessage> TypedExtensions
    {
        get
        {
            return typedExtensions;
        }

        private set
        {
            typedExtensions = value;
        }
    }

    public DataBuffer<byte> RawData
    {
        get
        {
            return rawData;
        }

        private set
        {
            rawData = value;
        }
    }
}
