/// <summary>
/// A key that agrees a shared secret with a peer's public key.
/// </summary>
internal interface IKeyAgreement
{
}
