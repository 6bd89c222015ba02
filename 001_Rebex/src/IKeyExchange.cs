/// <summary>
/// A key exchange key (Diffie-Hellman or ECDH).
/// </summary>
internal interface IKeyExchange
{
}
