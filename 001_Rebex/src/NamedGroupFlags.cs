using System;

/// <summary>
/// A set of key exchange groups, one bit a group.
/// </summary>
[Flags]
internal enum NamedGroupFlags : long
{
	None = 0,
	Dhe2048 = 0x1,
	Dhe3072 = 0x2,
	Dhe4096 = 0x4,
	Dhe6144 = 0x8,
	Dhe8192 = 0x10,
	EcdheSecp256r1 = 0x20,
	EcdheSecp384r1 = 0x40,
	EcdheSecp521r1 = 0x80,
	EcdheX25519 = 0x100,
}
