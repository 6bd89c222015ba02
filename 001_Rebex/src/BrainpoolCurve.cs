/// <summary>
/// Elliptic curves by their TLS named group code (RFC 8422, RFC 7027 for the Brainpool curves).
/// </summary>
internal enum BrainpoolCurve : ushort
{
	NistP256 = 23,
	NistP384 = 24,
	NistP521 = 25,
	BrainpoolP256r1 = 26,
	BrainpoolP384r1 = 27,
	BrainpoolP512r1 = 28,
	Curve25519 = 29,
}
