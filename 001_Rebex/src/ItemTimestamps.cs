/*
 * Carries an item's write, access and creation times; the write time is always set, falling back
 * to the current local time.
 */
using System;

using Rebex.IO;

internal class ItemTimestamps
{
	public DateTime LastWriteTime;
	public DateTime? LastAccessTime;
	public DateTime? CreationTime;

	public ItemTimestamps() => this.LastWriteTime = DateTime.Now;

	public ItemTimestamps(DateTime lastWriteTime) => this.LastWriteTime = lastWriteTime;

	public ItemTimestamps(string path, bool fake_param)
	{
		if (path == null)
		{
			this.LastWriteTime = DateTime.Now;
			return;
		}

		// A missing write time becomes DateTime.Now, while missing access or creation times stay
		// null.
		LocalItem item = new LocalItem(path);
		this.LastWriteTime = item.LastWriteTime ?? DateTime.Now;
		this.LastAccessTime = item.LastAccessTime;
		this.CreationTime = item.CreationTime;
	}
}
