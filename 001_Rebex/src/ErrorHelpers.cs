/// <summary>
/// What a failed handshake step asks of the handshake controller.
/// </summary>
internal static class ErrorHelpers
{
	/// <summary>
	/// Whether the error is the downgrade of a TLS 1.3 handshake to TLS 1.2 (Tls13DowngradeAlert),
	/// after which the handshake controller lets the request finish before it fails the handshake.
	/// </summary>
	public static bool RequiresFlush(ErrorFactory error)
		=> error.Exception.Match(exception => exception is Tls13DowngradeAlert, () => false);
}
