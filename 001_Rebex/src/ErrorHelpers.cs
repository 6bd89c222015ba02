/// <summary>
/// What a failed handshake step asks of the handshake controller.
/// </summary>
internal static class ErrorHelpers
{
	/// <summary>
	/// A TLS 1.3 handshake that turns to TLS 1.2 fails with the downgrade alert; the records
	/// already on their way are flushed (the request completes) before the handshake task fails.
	/// </summary>
	public static bool RequiresFlush(ErrorFactory error)
		=> error.Exception.Match(exception => exception is Tls13DowngradeAlert, () => false);
}
