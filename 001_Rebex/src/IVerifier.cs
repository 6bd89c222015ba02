/// <summary>
/// A key that checks signatures.
/// </summary>
internal interface IVerifier
{
}
