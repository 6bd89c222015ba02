/*
 * Adds only constructors on top of TlsProtocolException: each passes its message, inner exception
 * and alert on unchanged, and ErrorCategory keeps the base value.
 */
using System.Runtime.Serialization;

internal class TlsErrorException : TlsProtocolException
{
    public TlsErrorException() { }
    public TlsErrorException(Optional<TlsAlert2> alert) : base(alert) { }
    public TlsErrorException(string message) : base(message) { }
    public TlsErrorException(string message, Optional<TlsAlert2> alert) : base(message, alert) { }
    public TlsErrorException(string message, System.Exception innerException, Optional<TlsAlert2> alert) : base(message, innerException, alert) { }
    public TlsErrorException(string message, System.Exception innerException) : base(message, innerException) { }
    /// <summary>
    /// Builds with no alert and then stores the given option in sdy, the same field the base
    /// timeout factory sets to SocketOption.tqh.
    /// </summary>
    public TlsErrorException(string message, System.Exception innerException, SocketOption option) : base(message, innerException) => this.sdy = option;
    protected TlsErrorException(SerializationInfo info, StreamingContext context) : base(info, context) { }
}
