/*
 * Marks a message that carries an illegal parameter. Every constructor except the serialization
 * one attaches the same fatal IllegalParameter alert, and ErrorCategory reports Sending instead of
 * the base Idle.
 */
using System.Runtime.Serialization;

/// <summary>
/// Represents an exception that is thrown when a message contains an illegal parameter.
/// </summary>
internal class TlsIllegalParameterException : TlsProtocolException
{
    /// <summary>
    /// Built once and shared by all instances; the base constructor turns it into its Alert
    /// property and its Rebex alert.
    /// </summary>
    private static readonly Optional<TlsAlert2> defaultAlert = new TlsAlert2(AlertLevel.Fatal, AlertDescription3.IllegalParameter);

    public TlsIllegalParameterException() : base(GetAlert()) { }
    public TlsIllegalParameterException(string message) : base(message, GetAlert()) { }
    public TlsIllegalParameterException(string message, System.Exception innerException) : base(message, innerException, GetAlert()) { }
    protected TlsIllegalParameterException(SerializationInfo info, StreamingContext context)
        : base(info, context) { }

    public override MessageState ErrorCategory { get { return MessageState.Sending; } }

    private static Optional<TlsAlert2> GetAlert() => defaultAlert;
}
