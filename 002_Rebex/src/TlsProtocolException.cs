using System;

/// <summary>
/// Represents a TLS 1.3 exception.
/// </summary>
internal class TlsProtocolException : Rebex.Net.TlsException
{
    private Optional<TlsAlert2> alert;

    /// <summary>
    /// Initializes a new instance of the <see cref="TlsProtocolException"/> class.
    /// </summary>
    public TlsProtocolException() : this(Optional<TlsAlert2>.nen) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="TlsProtocolException"/> class.
    /// </summary>
    public TlsProtocolException(Optional<TlsAlert2> alert) : this(string.Empty, null, alert) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="TlsProtocolException"/> class.
    /// </summary>
    public TlsProtocolException(string message) : this(message, Optional<TlsAlert2>.nen) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="TlsProtocolException"/> class with a
    /// specified error message.
    /// </summary>
    public TlsProtocolException(string message, Optional<TlsAlert2> alert) : this(message, (Exception)null, alert) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="TlsProtocolException"/> class with a
    /// specified error message.
    /// </summary>
    public TlsProtocolException(string message, Exception innerException) : this(message, innerException, Optional<TlsAlert2>.nen) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="TlsProtocolException"/> class with a
    /// specified error message.
    /// </summary>
    public TlsProtocolException(string message, System.Exception innerException, Optional<TlsAlert2> alert)
        : base(message, innerException)
    {
        // A null optional is normalised to an empty one, so Alert is never null.
        this.Alert = alert ?? Optional<TlsAlert2>.nen;
        // Mirrors the alert into the base library's alert form; without an alert the base field is
        // set to null.
        this.yge = this.Alert.ibq(item => new Rebex.Net.Alert((byte)item.Level, (byte)item.Description), () => null);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TlsProtocolException"/> class.
    /// </summary>
    protected TlsProtocolException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        : base(info, context) { }

    /// <summary>
    /// Subclasses override this to sort failures into categories; the base category is Idle.
    /// </summary>
    public virtual MessageState ErrorCategory { get { return MessageState.Idle; } }

    /// <summary>
    /// Gets the <see cref="TlsAlert2"/> TLS 1.3 alert.
    /// </summary>
    public Optional<TlsAlert2> Alert
    {
        get { return this.alert; }

        private set { this.alert = value; }
    }

    /// <summary>
    /// The timeout exception carries a socket option the callers can test, apart from its message.
    /// </summary>
    public static TlsProtocolException CreateTimeout(System.Exception innerException)
        => new TlsProtocolException("The operation was not completed within the specified time limit.", innerException)
        {
            sdy = SocketOption.tqh,
        };

    public static TlsProtocolException Create(string message, System.Exception innerException)
    {
        // An empty or null message is replaced by the generic unexpected-error text plus the inner
        // exception's message.
        var text = (string.IsNullOrEmpty(message) ? GetUnexpectedErrorMessage(innerException) : message);

        return new TlsProtocolException(text, innerException);
    }

    public static TlsProtocolException Wrap(System.Exception innerException) => Create(GetUnexpectedErrorMessage(innerException), innerException);

    /// <summary>
    /// For example, an inner message of "x" gives "TLS 1.3 - Unexpected error. x"; a null inner
    /// exception gives only the generic text.
    /// </summary>
    private static string GetUnexpectedErrorMessage(System.Exception innerException) => innerException != null ? StringFormatter.Format("{0} {1}", "TLS 1.3 - Unexpected error.", innerException.Message) : "TLS 1.3 - Unexpected error.";

    /// <summary>
    /// Converts an exception into the <see cref="TlsProtocolException"/>.
    /// </summary>
    public static TlsProtocolException AsTlsException(System.Exception exception)
    {
        // An existing protocol exception is returned unchanged and anything else is wrapped, so
        // the result is non-null only for non-null input.
        var result = exception as TlsProtocolException;

        if (!(exception is TlsProtocolException))
        {
            result = Wrap(exception);
        }

        return result;
    }
}
