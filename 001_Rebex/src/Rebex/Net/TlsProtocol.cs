using System;

namespace Rebex.Net
{
	/// <summary>The SSL/TLS protocol version of a connection or a cipher, one bit a version.</summary>
	[Flags]
	public enum TlsProtocol
	{
		None = 0,
		SSL30 = 1,
		TLS10 = 2,
		TLS11 = 4,
		TLS12 = 8,
		TLS13 = 16,

		v1_2 = TLS12,
	}
}
