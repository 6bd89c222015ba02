/// <summary>
/// A key that signs hashes.
/// </summary>
internal interface ISigner
{
}
