using System;

namespace Rebex.Net
{
	/// <summary>
	/// SSH host key (and user key) algorithms. Flags, so a server can combine the algorithms of all
	/// its keys; Certificate is combined with RSA or DSS for X.509 certificate keys.
	/// </summary>
	[Flags]
	public enum SshHostKeyAlgorithm
	{
		None = 0,
		RSA = 1,
		DSS = 2,
		Certificate = 4,
		ECDsaNistP256 = 8,
		ECDsaNistP384 = 16,
		ECDsaNistP521 = 32,
		ED25519 = 64,
		Any = RSA | DSS | Certificate | ECDsaNistP256 | ECDsaNistP384 | ECDsaNistP521 | ED25519,
	}
}
