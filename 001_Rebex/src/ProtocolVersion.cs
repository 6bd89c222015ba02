/// <summary>Protocol versions as the two wire bytes, major then minor (0x0303 is TLS 1.2).</summary>
internal enum ProtocolVersion : ushort
{
	None = 0,
	Ssl30 = 0x0300,
	Tls10 = 0x0301,
	Tls11 = 0x0302,
	Tls12 = 0x0303,
	Tls13 = 0x0304,
}
