/// <summary>
/// How the archive's file operations take their sources: copied, the sources left in place.
/// </summary>
internal enum TransferMethod : int
{
	Copy = 0,
}
