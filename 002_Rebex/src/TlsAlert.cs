using System;

/// <summary>
/// Represents the error result of a TLS operation.
/// </summary>
internal class TlsAlert : IEquatable<TlsAlert>
{
    /// <summary>
    /// Flag set at most once; it records whether the fatal alert has already been sent or received.
    /// </summary>
    private readonly AtomicFlag propagatedFlag;
    private Optional<TlsAlert2> alert;
    private Optional<Exception> exception;

    private string message;
    private object data;

    public TlsAlert(TlsAlert2 alert) : this(alert, Optional<Exception>.nen) { }

    public TlsAlert(TlsAlert2 alert, string message) : this(alert, Optional<Exception>.nen, message) { }

    public TlsAlert(TlsAlert2 alert, Optional<Exception> exception, string message) : this(alert, exception, message, false) { }

    public TlsAlert(TlsAlert2 alert, Optional<Exception> exception) : this(alert, exception, false) { }

    public TlsAlert(Optional<TlsAlert2> alert, Optional<Exception> exception, string message, bool isErrorPropagated)
        : this(alert, exception, message, isErrorPropagated, null) { }

    public TlsAlert(Optional<TlsAlert2> alert, Optional<Exception> exception, string message, bool isErrorPropagated, object data)
    {
        // A null optional is replaced by an empty one, so Alert and Exception are never null after
        // construction.
        var alertValue = alert ?? ListFactory.tvq<TlsAlert2>();
        var exceptionValue = exception ?? ListFactory.tvq<Exception>();

        this.propagatedFlag = new AtomicFlag();
        // A remote alert counts as already propagated, because it was received from the peer and
        // must not be sent back.
        if (isErrorPropagated || alertValue.ibq(item => item.IsRemote(), () => false))
        {
            // Setting the flag here means a later MarkPropagated call returns false for this
            // result.
            this.propagatedFlag.TryAcquire();
        }

        this.Alert = alertValue;
        this.Exception = exceptionValue;
        // A null message becomes the empty string, so Message is never null.
        this.Message = message ?? String.Empty;
        this.Data = data;
    }

    public TlsAlert(Optional<TlsAlert2> alert, Optional<Exception> exception, bool isErrorPropagated) : this(alert, exception, string.Empty, isErrorPropagated) { }

    /// <summary>
    /// Gets the value that indicates whether fatal alert was sent or received.
    /// </summary>
    public bool IsErrorPropagated
    {
        get { return this.propagatedFlag.IsSet; }
    }

    /// <summary>
    /// Gets the TLS alert.
    /// </summary>
    public Optional<TlsAlert2> Alert
    {
        get { return this.alert; }

        private set { this.alert = value; }
    }

    /// <summary>
    /// Gets the exception.
    /// </summary>
    public Optional<Exception> Exception
    {
        get { return this.exception; }

        private set { this.exception = value; }
    }

    /// <summary>
    /// Gets the message describing the error.
    /// </summary>
    public string Message
    {
        get { return this.message; }

        private set { this.message = value; }
    }

    /// <summary>
    /// Gets the additional data.
    /// </summary>
    public object Data
    {
        get { return this.data; }

        private set { this.data = value; }
    }

    /// <summary>
    /// Indicated whether the current object is equal to another object.
    /// </summary>
    public bool Equals(TlsAlert other)
    {
        if (other == null) return false;
        if (ReferenceEquals(this, other)) return true;
        // The propagated state is part of equality, so the same alert before and after
        // MarkPropagated compares unequal.
        if (this.IsErrorPropagated != other.IsErrorPropagated)
            return false;

        if (!object.Equals(this.Alert, other.Alert))
            return false;
        if (!object.Equals(this.Exception, other.Exception))
            return false;
        if (!object.Equals(this.Message, other.Message))
            return false;
        return object.Equals(this.Data, other.Data);
    }

    /// <summary>
    /// Propages the error.
    /// </summary>
    /// <remarks>
    /// An error is propagated only once. Repeated calls
    /// will not cause the error to be propagated.
    /// </remarks>
    /// <returns>
    /// <b>True</b> if the error was propagated, <b>false</b> otherwise.
    /// </returns>
    public bool MarkPropagated() => this.propagatedFlag.TryAcquire();

    /// <summary>
    /// Creates a copy of the result and joins the original value
    /// with the new value.
    /// </summary>
    public TlsAlert WithData(object newData) => new TlsAlert(this.Alert, this.Exception, this.Message, this.IsErrorPropagated,
        this.Data != null ? new object[] { this.Data, newData } : newData);

    /// <summary>
    /// Indicates that this object is equal to the specified object.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj == null) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != this.GetType()) return false;
        return this.Equals((TlsAlert)obj);
    }

    /// <summary>
    /// Gets the hash code of the current object.
    /// </summary>
    public override int GetHashCode()
        => (((this.IsErrorPropagated.GetHashCode() * 397)
            ^ (this.Alert != null ? this.Alert.GetHashCode() : 0)) * 397
            ^ (this.Exception != null ? this.Exception.GetHashCode() : 0)) * 397
            ^ (this.Message != null ? this.Message.GetHashCode() : 0);

    /// <summary>
    /// Gets the string representation of the object.
    /// </summary>
    public override string ToString()
    {
        const string template = "Alert: {0}, Exception: {1}, IsErrorPropagated: {2} Message:{3}";

        return StringFormatter.Format(
            template,
            this.Alert,
            this.Exception.ibq(error => error.Message, () => "<None>"),
            this.IsErrorPropagated,
            this.Message);
    }

    /// <summary>
    /// Lets a bare alert be returned wherever a TlsAlert is expected, with no exception and an
    /// empty message.
    /// </summary>
    public static implicit operator TlsAlert(TlsAlert2 alert) => new TlsAlert(alert);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> from
    /// the <see cref="Exception"/>.
    /// </summary>
    public static implicit operator TlsAlert(Exception exception)
        => new TlsAlert(
            new TlsAlert2(AlertLevel.Fatal, AlertDescription3.InternalError),
            exception);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains the <see cref="Exception"/>
    /// and an <see cref="TlsAlert2"/> internal error alert.
    /// </summary>
    public static TlsAlert InternalErrorAlert(Optional<Exception> exception)
        => new TlsAlert(
            new TlsAlert2(AlertLevel.Fatal, AlertDescription3.InternalError),
            exception);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains
    /// an <see cref="TlsAlert2"/> illegal parameter alert.
    /// </summary>
    public static TlsAlert IllegalParameterAlert() => IllegalParameterAlert(String.Empty);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains
    /// an <see cref="TlsAlert2"/> unexpected message alert.
    /// </summary>
    public static TlsAlert UnexpectedMessageAlert() => UnexpectedMessageAlert(String.Empty);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains
    /// an <see cref="TlsAlert2"/> unsupported extension alert.
    /// </summary>
    public static TlsAlert UnsupportedExtensionAlert() => UnsupportedExtensionAlert(String.Empty);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains
    /// an <see cref="TlsAlert2"/> decrypt error alert.
    /// </summary>
    public static TlsAlert DecryptErrorAlert() => DecryptErrorAlert(String.Empty);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains
    /// an <see cref="TlsAlert2"/> decrypt error alert.
    /// </summary>
    public static TlsAlert DecryptErrorAlert(string message)
        => new TlsAlert(
            new TlsAlert2(AlertLevel.Fatal, AlertDescription3.DecryptError),
            Optional<Exception>.nen,
            message);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains
    /// an <see cref="TlsAlert2"/> decode error alert.
    /// </summary>
    public static TlsAlert DecodeErrorAlert() => DecodeErrorAlert(String.Empty);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains
    /// an <see cref="TlsAlert2"/> decode error alert.
    /// </summary>
    public static TlsAlert DecodeErrorAlert(string message)
        => new TlsAlert(
            new TlsAlert2(AlertLevel.Fatal, AlertDescription3.DecodeError),
            Optional<Exception>.nen,
            message);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains
    /// an <see cref="TlsAlert2"/> bad certificate alert.
    /// </summary>
    public static TlsAlert BadCertificateAlert() => BadCertificateAlert(String.Empty);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains
    /// an <see cref="TlsAlert2"/> bad certificate alert.
    /// </summary>
    public static TlsAlert BadCertificateAlert(string message)
        => new TlsAlert(
            new TlsAlert2(AlertLevel.Fatal, AlertDescription3.BadCertificate),
            Optional<Exception>.nen,
            message);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains
    /// an <see cref="TlsAlert2"/> bad record MAC alert.
    /// </summary>
    public static TlsAlert BadRecordMacAlert(Optional<Exception> exception)
        => new TlsAlert(
            new TlsAlert2(AlertLevel.Fatal, AlertDescription3.BadRecordMac),
            exception);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains
    /// an <see cref="TlsAlert2"/> bad record MAC alert.
    /// </summary>
    public static TlsAlert BadRecordMacAlert()
        => BadRecordMacAlert(Optional<Exception>.nen);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains
    /// an <see cref="TlsAlert2"/> with the specified alert description.
    /// </summary>
    public static TlsAlert AlertWithCode(AlertDescription3 description)
        => new TlsAlert(
            new TlsAlert2(AlertLevel.Fatal, description),
            Optional<Exception>.nen);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains
    /// an <see cref="TlsAlert2"/> with the specified alert description.
    /// </summary>
    public static TlsAlert AlertWithCodeAndMessage(string message, AlertDescription3 description)
        => new TlsAlert(
            new TlsAlert2(AlertLevel.Fatal, description),
            Optional<Exception>.nen,
            message);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains
    /// an <see cref="TlsAlert2"/> with the specified alert description.
    /// </summary>
    public static TlsAlert AlertWithCodeMessageAndException(string message, AlertDescription3 description, Optional<Exception> exception)
        => new TlsAlert(
            new TlsAlert2(AlertLevel.Fatal, description),
            exception,
            message);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains
    /// an <see cref="TlsAlert2"/> illegal parameter alert.
    /// </summary>
    public static TlsAlert IllegalParameterAlert(string message)
        => new TlsAlert(
            new TlsAlert2(AlertLevel.Fatal, AlertDescription3.IllegalParameter),
            message);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains
    /// an <see cref="TlsAlert2"/> unexpected message alert.
    /// </summary>
    internal static TlsAlert UnexpectedMessageAlert(string message)
        => new TlsAlert(
            new TlsAlert2(AlertLevel.Fatal, AlertDescription3.UnexpectedMessage),
            Optional<Exception>.nen,
            message);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains
    /// an <see cref="TlsAlert2"/> unsupported extension alert.
    /// </summary>
    public static TlsAlert UnsupportedExtensionAlert(string message)
        => new TlsAlert(
            new TlsAlert2(AlertLevel.Fatal, AlertDescription3.UnsupportedExtension),
            Optional<Exception>.nen,
            message);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains
    /// an <see cref="TlsAlert2"/> record overflow alert.
    /// </summary>
    public static TlsAlert RecordOverflowAlert() => RecordOverflowAlert(String.Empty);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains
    /// an <see cref="TlsAlert2"/> record overflow alert.
    /// </summary>
    public static TlsAlert RecordOverflowAlert(string message)
        => new TlsAlert(
            new TlsAlert2(AlertLevel.Fatal, AlertDescription3.RecordOverflow),
            message);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains
    /// an <see cref="TlsAlert2"/> handshake failure alert.
    /// </summary>
    public static TlsAlert HandshakeFailureAlert() => HandshakeFailureAlert(String.Empty);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains
    /// an <see cref="TlsAlert2"/> handshake failure alert.
    /// </summary>
    public static TlsAlert HandshakeFailureAlert(string message)
        => new TlsAlert(
            new TlsAlert2(AlertLevel.Fatal, AlertDescription3.HandshakeFailure),
            message);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains
    /// an <see cref="TlsAlert2"/> missing extension alert.
    /// </summary>
    public static TlsAlert MissingExtensionAlert() => MissingExtensionAlert(String.Empty);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains
    /// an <see cref="TlsAlert2"/> missing extension alert.
    /// </summary>
    public static TlsAlert MissingExtensionAlert(string message)
        => new TlsAlert(
            new TlsAlert2(AlertLevel.Fatal, AlertDescription3.MissingExtension),
            message);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains
    /// an <see cref="TlsAlert2"/> certificate required alert.
    /// </summary>
    public static TlsAlert CertificateRequiredAlert() => CertificateRequiredAlert(String.Empty);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains
    /// an <see cref="TlsAlert2"/> certificate required alert.
    /// </summary>
    public static TlsAlert CertificateRequiredAlert(string message)
        => new TlsAlert(
            new TlsAlert2(AlertLevel.Fatal, AlertDescription3.CertificateRequired),
            message);

    /// <summary>
    /// Creates a <see cref="TlsAlert"/> that contains
    /// an <see cref="TlsAlert2"/> with the specified alert description
    /// and a matching exception.
    /// </summary>
    public static TlsAlert CreateAlertWithException(string message, AlertDescription3 description, string exceptionMessage = null)
    {
        var alertValue = new TlsAlert2(AlertLevel.Fatal, description);
        var exceptionValue = new TlsProtocolException(exceptionMessage ?? message, alertValue);

        return new TlsAlert(alertValue, exceptionValue, message);
    }
}
