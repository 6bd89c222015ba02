using System;

/// <summary>
/// A directory of this machine's disk mounted into a virtual tree.
/// </summary>
internal class VirtualFileSystemItem
{
	private readonly ItemData data = new ItemData();

	public VirtualFileSystemItem(string physicalPath)
	{
		if (physicalPath == null) throw new ArgumentNullException(nameof(physicalPath));
		data.PhysicalPath = physicalPath;
	}

	public ItemData Data => data;

	internal class ItemData
	{
		/// <summary>
		/// The directory on the disk that the item shows.
		/// </summary>
		public string PhysicalPath { get; set; }
	}
}
