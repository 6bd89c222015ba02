/// <summary>Result of parsing a handshake message.</summary>
/// <typeparam name="TMessage">Message type</typeparam>
internal class ParseResult<TMessage> where TMessage : HandshakeMessage
{
    /// <summary>Creates result holding a message.</summary>
    /// <param name="message">Parsed message</param>
    /// <param name="rawBytes">Remaining data</param>
    public ParseResult(Optional<TMessage> message, Segment<byte> rawBytes)
    {
        // A null optional is treated as None so Header can always be mapped.
        message = message ?? Optional<TMessage>.None;
        Message = message;
        // The header is taken from the message itself, so the two never disagree.
        Header = Enumerables.Map(message, m => m.Header);
        RawBytes = rawBytes;
    }

    /// <summary>Creates result holding only a header.</summary>
    /// <param name="header">Message header</param>
    /// <param name="rawBytes">Remaining data</param>
    public ParseResult(Optional<HandshakeHeader> header, Segment<byte> rawBytes)
    {
        // A null optional is treated as None; this form never carries a message.
        header = header ?? Optional<HandshakeHeader>.None;
        Header = header;
        Message = Optional<TMessage>.None;
        RawBytes = rawBytes;
    }

    /// <summary>Message header</summary>
    public Optional<HandshakeHeader> Header { get; private set; }

    /// <summary>Parsed message</summary>
    public Optional<TMessage> Message { get; private set; }

    /// <summary>Remaining data</summary>
    public Segment<byte> RawBytes { get; private set; }
}
