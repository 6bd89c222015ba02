/// <summary>
/// What this build of the TLS engine supports, as the handshake settings read it.
/// </summary>
internal static class ExtensionFlags2
{
	/// <summary>The finite-field groups (RFC 7919) have key exchanges here (NamedGroupTable).</summary>
	public static readonly bool IsFfdhSupported = true;

	/// <summary>No record compression: TLS 1.3 allows only the null method (RFC 8446 section 4.1.2).</summary>
	public static readonly bool IsCompressionSupported = false;
}
