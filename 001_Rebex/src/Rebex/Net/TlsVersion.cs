using System;

namespace Rebex.Net
{
	/// <summary>Set of SSL/TLS protocol versions, one bit a version, ordered from oldest to newest.</summary>
	[Flags]
	public enum TlsVersion
	{
		None = 0,
		SSL30 = 1,
		TLS10 = 2,
		TLS11 = 4,
		TLS12 = 8,
		TLS13 = 16,
		Any = SSL30 | TLS10 | TLS11 | TLS12 | TLS13,

		Tls1_0 = TLS10,
		Tls1_1 = TLS11,
	}
}
