/// <summary>
/// Named groups for key exchange (RFC 8446 section 4.2.7), as two bytes on the wire. MaybePseudo
/// covers every code above the defined ones (GREASE and private-use codes), which are never
/// supported.
/// </summary>
internal enum NamedGroup : ushort
{
	None = 0,
	Secp256r1 = 23,
	Secp384r1 = 24,
	Secp521r1 = 25,
	X25519 = 29,
	X448 = 30,
	Ffdhe2048 = 256,
	Ffdhe3072 = 257,
	Ffdhe4096 = 258,
	Ffdhe6144 = 259,
	Ffdhe8192 = 260,
	MaybePseudo = 0xFE00,

	// Taking this alias out would change the name Enum.ToString gives for other values.
	bso = None,
	secp256r1 = Secp256r1,
	secp384r1 = Secp384r1,
	secp521r1 = Secp521r1,
	Secp256R1 = Secp256r1,
	Secp384R1 = Secp384r1,
	Secp521R1 = Secp521r1,
	x25519 = X25519,
	x448 = X448,
	ffdhe2048 = Ffdhe2048,
	ffdhe3072 = Ffdhe3072,
	ffdhe4096 = Ffdhe4096,
	ffdhe6144 = Ffdhe6144,
	ffdhe8192 = Ffdhe8192,
}
