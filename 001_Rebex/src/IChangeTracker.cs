/// <summary>
/// Creates the nodes of a provider: a link, a file and a directory, each with its parent and its
/// extended properties.
/// </summary>
internal interface IChangeTracker
{
	DirectoryNode CreateDirectoryNode(string name, Attachment parent, PropertyStore properties);

	DirectoryHandle CreateFileNode(string name, Attachment parent, PropertyStore properties);

	Attachment CreateFolderEntry(string name, Attachment parent, PropertyStore properties);
}
