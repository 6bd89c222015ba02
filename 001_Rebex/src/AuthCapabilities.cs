using System;

/// <summary>
/// Authentication methods the server's algorithm policy permits.
/// </summary>
[Flags]
internal enum AuthCapabilities
{
	None = 0,
	Password = 1,
	PublicKey = 2,
	Interactive = 4,
	Any = Password | PublicKey | Interactive,
}
