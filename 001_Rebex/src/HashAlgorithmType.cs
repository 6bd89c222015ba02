/// <summary>
/// The outcome of validating the peer's certificate chain; TlsHelpers.MapHashAlgorithm maps each
/// failure to the alert sent to the peer.
/// </summary>
internal enum HashAlgorithmType
{
	Success = 0,
	Valid = Success,
	NotTrusted,
	Unknown,
	Incomplete,
	UnsupportedAlgorithm,
	InvalidUsage,
	InvalidSignature,
	Revoked,
	Expired,
	UnknownAuthority,
}
