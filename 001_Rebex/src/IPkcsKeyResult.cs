/// <summary>
/// An asymmetric key a key factory gives.
/// </summary>
internal interface IPkcsKeyResult
{
}
