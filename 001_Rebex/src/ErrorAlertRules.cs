/// <summary>
/// How the TLS channel answers an error that ends a step (RFC 8446 section 6): which errors it
/// handles, the alert it sends for one, and whether the connection closes after that alert.
/// </summary>
internal static class ErrorAlertRules
{
	/// <summary>An error that stands for a failure (an alert or an exception), not the empty result of a step that did nothing.</summary>
	public static bool IsFailure(ErrorFactory error) => error.Alert.HasValue || error.Exception.HasValue;

	/// <summary>The alert came from the peer: it is not answered with an alert of this end.</summary>
	public static bool IsRemoteAlert(ErrorFactory error) => error.Alert.Match(alert => alert.IsRemote(), () => false);

	/// <summary>The alert to send: the error's own, or a fatal internal_error for a failure without one.</summary>
	public static Alert GetAlert(ErrorFactory error) => error.Alert.ValueOr(() => new Alert(AlertLevel2.Fatal, AlertDescription3.InternalError));

	/// <summary>A fatal alert closes the connection once it is sent.</summary>
	public static bool IsFatal(ErrorFactory error) => GetAlert(error).Level == AlertLevel2.Fatal;
}
