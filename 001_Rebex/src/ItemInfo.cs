using System;
using Rebex.IO;

/// <summary>
/// Type, flags, name, length and times of a file system item. A value passed as null is left
/// out: its bit stays clear in Fields, so a setter applies only the values that were given.
/// </summary>
internal class ItemInfo
{
	private readonly ItemFields fields;
	private readonly ItemType type;
	private readonly ItemFlags flags;
	private readonly string name;
	private readonly long length;
	private readonly DateTime creationTime;
	private readonly DateTime lastWriteTime;
	private readonly DateTime lastAccessTime;

	public ItemInfo(ItemType? type, ItemFlags? flags, string name, long? length, DateTime? creationTime, DateTime? lastWriteTime, DateTime? lastAccessTime)
	{
		if (type != null)
		{
			this.type = type.Value;
			fields |= ItemFields.Type;
		}
		if (flags != null)
		{
			this.flags = flags.Value;
			fields |= ItemFields.Flags;
		}
		if (name != null)
		{
			this.name = name;
			fields |= ItemFields.Name;
		}
		if (length != null)
		{
			this.length = length.Value;
			fields |= ItemFields.Length;
		}
		if (creationTime != null)
		{
			this.creationTime = creationTime.Value;
			fields |= ItemFields.CreationTime;
		}
		if (lastWriteTime != null)
		{
			this.lastWriteTime = lastWriteTime.Value;
			fields |= ItemFields.LastWriteTime;
		}
		if (lastAccessTime != null)
		{
			this.lastAccessTime = lastAccessTime.Value;
			fields |= ItemFields.LastAccessTime;
		}
	}

	public ItemFields Fields => fields;

	public ItemType Type => type;

	public ItemFlags Flags => flags;

	public string Name => name;

	public long Length => length;

	public DateTime CreationTime => creationTime;

	public DateTime LastWriteTime => lastWriteTime;

	public DateTime LastAccessTime => lastAccessTime;
}
