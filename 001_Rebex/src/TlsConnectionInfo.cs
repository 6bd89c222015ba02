using Rebex.Net;

/// <summary>
/// What a TLS connection negotiated, as the handshake states record it: the cipher and the
/// certificate chains of both ends.
/// </summary>
internal class TlsConnectionInfo
{
	/// <summary>The negotiated cipher.</summary>
	public Optional<TlsCipher> Cipher { get; set; } = Optional<TlsCipher>.None;

	/// <summary>The server name the client asked for (server_name, RFC 6066).</summary>
	public string vem { get; set; }

	/// <summary>The certificate chains of both ends.</summary>
	public Optional<ChainHolder> CertificateChains { get; set; } = Optional<ChainHolder>.None;

	/// <summary>Whether the handshake has completed, so that what it negotiated is in force.</summary>
	public bool IsHandshakeCompleted { get; private set; }

	public void OnHandshakeCompleted()
	{
		IsHandshakeCompleted = true;
	}

	/// <summary>A handshake that failed after it had completed once (a later key update) withdraws what it negotiated.</summary>
	public void OnHandshakeAborted()
	{
		IsHandshakeCompleted = false;
	}
}
