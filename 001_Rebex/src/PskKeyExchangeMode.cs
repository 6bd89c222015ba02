/// <summary>PSK key exchange modes (RFC 8446 section 4.2.9).</summary>
internal enum PskKeyExchangeMode : byte
{
	PskKe = 0,
	PskDheKe = 1,
}
