using Rebex.Net;

/// <summary>
/// What a TLS connection negotiated, as the handshake states record it: the cipher and the
/// certificate chains of both ends.
/// </summary>
internal class TlsConnectionInfo
{
	/// <summary>The negotiated cipher.</summary>
	public Optional<TlsCipher> vej { get; set; } = Optional<TlsCipher>.None;

	/// <summary>The server name the client asked for (server_name, RFC 6066).</summary>
	public string vem { get; set; }

	/// <summary>The certificate chains of both ends.</summary>
	public Optional<ChainHolder> vei { get; set; } = Optional<ChainHolder>.None;

	public Optional<ChainHolder> CertificateChains { get => vei; set => vei = value; }
}
