/// <summary>
/// A Diffie-Hellman key with its group parameters.
/// </summary>
internal interface IDiffieHellmanKey
{
}
