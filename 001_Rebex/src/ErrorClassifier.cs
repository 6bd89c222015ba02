using System;

/// <summary>
/// What a TLS data flow channel does with an error that reaches its actor (RFC 8446 section 6):
/// a close_notify closes the connection, the end of the peer's data ends reads, a fatal alert or a
/// failure of this end invalidates the channel and forbids sending a close_notify afterwards.
/// </summary>
internal static class ErrorClassifier
{
	/// <summary>An alert of the fatal level, or a failure with no alert at all.</summary>
	public static bool IsFatal(ErrorFactory error)
	{
		if (error == null) throw new ArgumentNullException(nameof(error));
		return error.Alert.Match(alert => alert.Level == AlertLevel2.Fatal, () => true);
	}

	public static bool IsCloseNotify(ErrorFactory error)
	{
		if (error == null) throw new ArgumentNullException(nameof(error));
		return error.Alert.Match(alert => alert.Description == AlertDescription3.CloseNotify, () => false);
	}

	/// <summary>After a fatal error no close_notify may follow, so the latch that allows it is released.</summary>
	public static bool ReleasesLatch(ErrorFactory error) => IsFatal(error) && !IsCloseNotify(error);

	/// <summary>The lower layer ended: a read gets 0 bytes, not an error.</summary>
	public static bool IsEndOfData(ErrorFactory error)
	{
		if (error == null) throw new ArgumentNullException(nameof(error));
		return error.Exception.Match(e => e is ConnectionClosedException, () => false);
	}

	/// <summary>A final error ends the connection by itself; the request's channel is closed, not invalidated.</summary>
	public static bool ShouldClose(ErrorFactory error, DataRequest request)
	{
		if (error == null) throw new ArgumentNullException(nameof(error));
		if (request == null) throw new ArgumentNullException(nameof(request));
		return error.IsFinal;
	}

	/// <summary>The exception the request fails with: the error's own, or one that reports its alert.</summary>
	public static Exception ToException(ErrorFactory error, DataRequest request)
	{
		if (error == null) throw new ArgumentNullException(nameof(error));
		if (request == null) throw new ArgumentNullException(nameof(request));
		return error.Exception.Match(
			e => e,
			() => error.Alert.Match<Exception>(
				alert => new Rebex.Net.TlsException((AlertDescription)(byte)alert.Description, string.IsNullOrEmpty(error.Message) ? null : error.Message),
				() => new Rebex.Net.TlsException(string.IsNullOrEmpty(error.Message) ? "The TLS data flow failed." : error.Message)));
	}
}
