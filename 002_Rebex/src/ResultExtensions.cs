using System;

/// <summary>
/// Classifies a TlsAlert by its optional exception or alert; every check except IsUnavailable
/// rejects a null error.
/// </summary>
internal static class ResultExtensions
{
    /// <summary>
    ///     Specifies whether the error was caused by the remote side closing the receiving channel.
    /// </summary>
    public static bool IsProtocolError(this TlsAlert error)
    {
        if (error == null)
            throw new ArgumentNullException(nameof(error));

        // An alert with no exception is never a protocol error here.
        return error.Exception.Match(ex => ex is TlsReceiveClosedException, () => false);
    }

    /// <summary>
    ///     Specifies whether the error was caused by a TLS 1.3 downgrade.
    /// </summary>
    public static bool IsDisposedError(this TlsAlert error)
    {
        if (error == null)
            throw new ArgumentNullException(nameof(error));

        return error.Exception.Match(ex => ex is Tls13DowngradeException, () => false);
    }

    /// <summary>
    ///     Returns the exception that describes the error.
    /// </summary>
    public static Exception MapError(this TlsAlert error, DataRequest request)
    {
        if (error == null)
            throw new ArgumentNullException(nameof(error));

        return error.Exception.Match<Exception>(
            ex =>
            {
                // A cancellation that the request itself did not ask for is passed through
                // unchanged, so callers can tell it apart from their own cancel.
                if (ex is OperationCanceledException && !request.CancellationSource.IsCancellationRequested)
                    return ex;

                // Downgrade exceptions are also returned as they are rather than wrapped.
                if (ex is Tls13DowngradeException)
                    return ex;

                // Timeouts get their own protocol exception so the cause stays visible to callers.
                if (NetworkHelpers.IsTimeoutError(ex))
                    return TlsProtocolException.CreateTimeout(ex);

                return TlsProtocolException.Create(error.Message, ex);
            },
            () => TlsProtocolException.Create(string.IsNullOrEmpty(error.Message) ? error.Alert.ToString() : error.Message, null));
    }

    /// <summary>
    /// True only for an OperationCanceledException raised while the request's own cancellation
    /// source was not signalled.
    /// </summary>
    public static bool IsNotCanceled(this TlsAlert error, DataRequest request)
    {
        if (error == null)
            throw new ArgumentNullException(nameof(error));

        return error.Exception.Match(
            ex => ex is OperationCanceledException && !request.CancellationSource.IsCancellationRequested,
            () => false);
    }

    /// <summary>
    ///     Specifies whether the error was caused by an exception of type OperationCanceledException (or a derived type thereof).
    /// </summary>
    public static bool IsCanceled(this TlsAlert error)
    {
        if (error == null)
            throw new ArgumentNullException(nameof(error));

        if (error.Exception.HasValue)
            return error.Exception.GetValue() is OperationCanceledException;

        return false;
    }

    public static bool IsUnavailable(this TlsAlert error)
    {
        // Unlike its neighbours, this has no null check, so a null error fails on the member
        // access instead of with ArgumentNullException.
        return error.Alert.Match(alert => alert.Description == AlertDescription3.Unavailable, () => false);
    }

    /// <summary>
    ///     Returns the alert of the error, or a fatal alert derived from its exception.
    /// </summary>
    public static TlsAlert2 ToErrorInfo(this TlsAlert error)
    {
        if (error == null)
            throw new ArgumentNullException(nameof(error));

        return error.Alert.Match(
            alert => alert,
            () => new TlsAlert2(
                AlertLevel.Fatal,
                error.Exception.Match(ex => ExceptionExtensions.ToErrorInfo(ex), () => AlertDescription3.InternalError)));
    }

    public static bool IsFailedNotCanceled(this TlsAlert error)
    {
        if (error == null)
            throw new ArgumentNullException(nameof(error));

        // An error that was already propagated is not reported again as a failure.
        if (error.IsErrorPropagated)
            return false;

        // An error with no exception counts as a failure.
        return error.Exception.Match(ex => !(ex is OperationCanceledException), () => true);
    }

    public static bool IsRetryable(this TlsAlert error)
    {
        if (error == null)
            throw new ArgumentNullException(nameof(error));

        return error.Alert.Match(alert => alert.Description == AlertDescription3.Retry, () => false);
    }

    /// <summary>
    ///     Specifies whether the error was caused by a timeout.
    /// </summary>
    public static bool IsFatalCancel(this TlsAlert error)
    {
        if (error == null)
            throw new ArgumentNullException(nameof(error));

        // Only the exception is examined; an alert on its own never counts as a timeout.
        if (error.Exception.HasValue)
            return NetworkHelpers.IsTimeoutError(error.Exception.GetValue());

        return false;
    }
}
