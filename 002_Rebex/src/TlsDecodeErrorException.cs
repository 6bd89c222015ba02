using System.Runtime.Serialization;

/// <summary>
/// Represents an exception that is thrown when the message does not contain all
/// the required data or the data has wrong format.
/// </summary>
internal class TlsDecodeErrorException : TlsProtocolException
{
    /// <summary>
    /// One decode error alert instance is shared by every exception of this type.
    /// </summary>
    private static readonly Optional<TlsAlert2> defaultAlert = new TlsAlert2(AlertLevel.Fatal, AlertDescription3.DecodeError);

    public TlsDecodeErrorException() : base(GetAlert()) { }
    public TlsDecodeErrorException(string message) : base(message, GetAlert()) { }
    public TlsDecodeErrorException(string message, System.Exception innerException) : base(message, innerException, GetAlert()) { }
    protected TlsDecodeErrorException(SerializationInfo info, StreamingContext context)
        : base(info, context) { }

    /// <summary>
    /// Decode failures fall in the Queued category.
    /// </summary>
    public override MessageState ErrorCategory { get { return MessageState.Queued; } }

    private static Optional<TlsAlert2> GetAlert() => defaultAlert;
}
