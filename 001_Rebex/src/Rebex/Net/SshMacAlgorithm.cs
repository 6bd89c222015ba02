using System;

namespace Rebex.Net
{
	/// <summary>
	/// MAC algorithm families a server may allow.
	/// </summary>
	[Flags]
	public enum SshMacAlgorithm
	{
		None = 0,
		SHA1 = 1,
		SHA256 = 2,
		SHA512 = 4,
		MD5 = 8,
		Any = 15,
	}
}
