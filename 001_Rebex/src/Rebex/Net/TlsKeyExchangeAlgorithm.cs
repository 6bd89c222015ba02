using System;

namespace Rebex.Net
{
	/// <summary>The key exchange algorithm of a TLS cipher, one bit an algorithm (8 is finite-field DHE).</summary>
	[Flags]
	public enum TlsKeyExchangeAlgorithm
	{
		None = 0,
		ECDHE = 16,
	}
}
