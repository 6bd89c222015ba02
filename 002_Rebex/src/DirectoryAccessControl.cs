/// <summary>
/// Empty class with no members; RamDirectory passes it to and receives it from VirtualFile
/// access-control calls.
/// </summary>
internal class DirectoryAccessControl
{
}
