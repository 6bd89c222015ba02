/// <summary>
/// The key blob format of one CNG key algorithm, for private and public keys.
/// </summary>
internal interface IKeyBlobConverter : IKeyInfoPackager, IKeyInfoFormat
{
}
