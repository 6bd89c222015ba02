/// <summary>
/// A key that signs data already hashed.
/// </summary>
internal interface IPrehashSigner
{
}
