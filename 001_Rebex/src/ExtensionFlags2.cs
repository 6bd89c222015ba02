/// <summary>
/// The switches of the TLS engine, read where each feature is used.
/// </summary>
internal static class ExtensionFlags2
{
	/// <summary>Requests, flights and connection contexts go back to their pools after use.</summary>
	public static bool PoolingEnabled => true;

	public static bool DisablePooling => !PoolingEnabled;

	/// <summary>A reset send request releases its handshake context and wipes its buffer.</summary>
	public static bool ReleaseHandshakeOnReset => true;

	/// <summary>A reset flight wipes the records it holds.</summary>
	public static bool WipeOnReset => true;

	/// <summary>The finite-field groups of RFC 7919 (ffdhe2048 to ffdhe8192) may be offered and accepted.</summary>
	public static bool IsFfdhSupported => true;

	public static bool EnableFfdhe => IsFfdhSupported;

	/// <summary>TLS 1.3 has no record compression (RFC 8446 section 4.1.2).</summary>
	public static bool IsCompressionSupported => false;

	/// <summary>Messages are read with the pooled fast readers.</summary>
	public static bool IsFastPathEnabled => true;

	public static bool AllowServerCompletion => true;

	public static bool AllowClientCompletion => true;

	/// <summary>A TLS socket made without a choice uses the TLS 1.3 data flow engine, not the TLS 1.2 core.</summary>
	public static bool UseTls12Core => false;

	/// <summary>A handshake context does not own the message it is made with.</summary>
	public static bool None => false;
}
