using System;
using Rebex.IO;

/// <summary>
/// An item the transfer engine handles: a file system item (a local file or an archive item) with
/// the name and the path it goes by in the transfer. An item with no file system item behind it is
/// virtual: a target that does not exist yet.
/// </summary>
internal class FileItem
{
	private readonly FileSystemItem item;
	private readonly string name;
	private readonly string path;

	public FileItem(FileSystemItem item, string name, string path)
	{
		this.item = item;
		this.name = name;
		this.path = path;
	}

	public FileSystemItem Item
	{
		get { return this.item; }
	}

	public string Name
	{
		get { return this.name; }
	}

	public string Path
	{
		get { return this.path; }
	}

	public bool IsVirtual
	{
		get { return this.item == null; }
	}

	public bool IsFile
	{
		get { return this.item != null && this.item.IsFile; }
	}

	public bool IsDirectory
	{
		get { return this.item != null && this.item.IsDirectory; }
	}

	public bool IsLink
	{
		get { return this.item != null && this.item.IsLink; }
	}

	/// <summary>
	/// Links are not followed, so a link stands for itself.
	/// </summary>
	public FileSystemItem LinkTarget
	{
		get { return this.item; }
	}

	public long Length
	{
		get { return this.item == null ? 0 : this.item.Length; }
	}

	public DateTime? LastWriteTime
	{
		get { return this.item == null ? null : this.item.LastWriteTime; }
	}

	public override string ToString()
	{
		return this.path;
	}
}
