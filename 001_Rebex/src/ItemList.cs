using System.Collections.Generic;

/// <summary>
/// The sources of one transfer: each a Folder, a base path with the patterns its items must match.
/// </summary>
internal class ItemList : List<Folder>
{
	public ItemList()
	{
	}

	public ItemList(Folder folder)
	{
		Add(folder);
	}
}
