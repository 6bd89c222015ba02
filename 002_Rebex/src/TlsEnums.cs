/// <summary>
/// Backed by a byte with gaps between values, so casting an unlisted byte gives a value with no
/// name.
/// </summary>
internal enum AlertDescription3 : byte
{
	Type0 = 0,
	Type10 = 10,
	Type20 = 20,
	Type22 = 22,
	Type40 = 40,
	Type42 = 42,
	Type43 = 43,
	Type44 = 44,
	Type45 = 45,
	Type46 = 46,
	Type47 = 47,
	Type48 = 48,
	Type49 = 49,
	Type50 = 50,
	Type51 = 51,
	Type70 = 70,
	Type71 = 71,
	Type80 = 80,
	Type86 = 86,
	Type90 = 90,
	Type109 = 109,
	Type110 = 110,
	Type112 = 112,
	Type113 = 113,
	Type115 = 115,
	Type116 = 116,
	Type120 = 120,

	// The alert names of RFC 8446 section 6, under which the TLS classes use these codes.
	CloseNotify = Type0,
	UnexpectedMessage = Type10,
	BadRecordMac = Type20,
	RecordOverflow = Type22,
	HandshakeFailure = Type40,
	BadCertificate = Type42,
	UnsupportedCertificate = Type43,
	CertificateRevoked = Type44,
	CertificateExpired = Type45,
	CertificateUnknown = Type46,
	IllegalParameter = Type47,
	UnknownCa = Type48,
	AccessDenied = Type49,
	DecodeError = Type50,
	DecryptError = Type51,
	ProtocolVersion = Type70,
	InsufficientSecurity = Type71,
	InternalError = Type80,
	InappropriateFallback = Type86,
	UserCanceled = Type90,
	MissingExtension = Type109,
	UnsupportedExtension = Type110,
	UnrecognizedName = Type112,
	BadCertificateStatusResponse = Type113,
	UnknownPskIdentity = Type115,
	CertificateRequired = Type116,
	NoApplicationProtocol = Type120,
	// Taking this alias out would change the name Enum.ToString gives for other values.
	uhg = InternalError,
}

internal enum AlertLevel : byte
{
	Kind0 = 0,
	Kind1 = 1,
	Kind2 = 2,

	// The TLS states name the values by the end of the connection they stand for.
	Client = Kind1,
	Server = Kind2,

	// The alert levels of RFC 5246 section 7.2 under the same codes (a server-side ticket service
	// names its end Fatal).
	Warning = Kind1,
	Fatal = Kind2,
}

internal enum ResponseKind : byte
{
	Kind1 = 1,
	Kind3 = 3,
	Kind4 = 4,
}

internal enum FrameFlag : byte
{
	None = 0,
	Flag1 = 1,
	Flag2 = 2,
	/// <summary>
	/// 255 sets all eight bits of the byte, not just Flag1 and Flag2, which together make only 3.
	/// </summary>
	All = 255,
}

internal enum TransferMode2 : byte
{
	Mode1 = 1,
	Mode2 = 2,
	Mode3 = 3,
}

internal enum ErrorKind : byte
{
	Kind0 = 0,
	Kind1 = 1,
	Kind2 = 2,
	Kind3 = 3,
	Kind4 = 4,
	Kind5 = 5,
	Kind6 = 6,
	Kind7 = 7,
	Kind8 = 8,

	// The kind a timed-out operation reports: DataflowHandshakeController gives it to the
	// exception of a handshake that timed out, SocketHelpers reads it. No caller gives
	// its number.
	Timeout = Kind8,
}
