using System;
using Rebex.IO;

/// <summary>
/// Where a transfer stands: its action, the item at hand (its path in the store, ItemPath, and on
/// the local drive, TargetPath, whichever way it goes) and the counts done so far.
/// </summary>
internal class TransferState
{
	public TransferAction Action;
	public PathSpec CurrentItem;
	public FileItem SourceItem;
	public string ItemPath;
	public string TargetPath;
	public int ProcessedFiles;
	public int TotalFiles;
	public long ProcessedBytes;
	public long TotalBytes;

	public TransferState(TransferAction action)
	{
		Action = action;
	}

	public TransferState Clone()
	{
		return (TransferState)MemberwiseClone();
	}

	public void SetCurrentItem(FileSystemItem item, string itemPath, string targetPath)
	{
		SourceItem = new FileItem(item, item.Name, itemPath);
		ItemPath = itemPath;
		TargetPath = targetPath;
	}
}
