/*
 * File-level entry built on VirtualEntry. The read-only flag and length load the node lazily,
 * while content, copy, move, replace and security operations forward the stored path string to
 * FileFacade. Operations that target another location return a fresh VirtualFileInfo built from
 * the destination string, whose node stays unloaded until one of its members needs it.
 */
using System;
using System.IO;

internal sealed class VirtualFileInfo : VirtualEntry
{
	internal VirtualFileInfo(FileHandle node)
		: base(node)
	{
	}

	public VirtualFileInfo(string path)
		: base(path)
	{
	}

	/// <summary>
	/// Builds a new RamDirectory from the parent path on every read.
	/// </summary>
	public RamDirectory Directory => new RamDirectory(DirectoryPath);

	public string DirectoryPath => path.Parent.Value;

	public bool IsReadOnly
	{
		get
		{
			EnsureNodeLoaded();
			return node.Attributes.IsReadOnly;
		}
		set
		{
			EnsureNodeLoaded();
			// Only the ReadOnly bit changes and all other flags are kept: Hidden|ReadOnly set to
			// false becomes Hidden. The node returned by SetAttributes replaces the old one.
			node = ((!value) ? node.SetAttributes(new NodeAttributes(node.Attributes.Flags & ~FileAttributes.ReadOnly)) : node.SetAttributes(new NodeAttributes(node.Attributes.Flags | FileAttributes.ReadOnly)));
		}
	}

	public long Length
	{ 
		get
		{
			EnsureNodeLoaded();
			// Reads Size from the loaded node; a path that cannot be resolved gives
			// FileNotFoundException.
			return node.Size;
		}
	}

	public StreamWriter CreateText()
	{ 
		return FileFacade.CreateText(path.Value);
	}

	public VirtualFileInfo CopyTo(string destFileName, bool overwrite)
	{
		FileFacade.CopyFile(path.Value, destFileName, overwrite);
		// The returned info refers to the destination path and has no node loaded yet.
		return new VirtualFileInfo(destFileName);
	}

	public VirtualFileInfo CopyTo(string destFileName)
	{
		// Delegates with overwrite set to false.
		return CopyTo(destFileName, false);
	}

	public Stream Create()
	{ 
		return FileFacade.Create(path.Value);
	}

	public StreamWriter AppendText()
	{ 
		return FileFacade.AppendText(path.Value);
	}

	public void Decrypt()
	{
		FileFacade.PrepareFile(path.Value);
	}

	public void Encrypt()
	{
		FileFacade.PrepareDirectory(path.Value);
	}

	public void Delete()
	{
		FileFacade.DeleteFile(path.Value);
	}

	public FileSystemOptions GetAccessControl()
	{ 
		return FileFacade.GetFileSecurity(path.Value);
	}

	public FileSystemOptions GetAccessControl(ConnectionFlags sections)
	{ 
		return FileFacade.CreateWithSecurity(path.Value, sections);
	}

	public void MoveTo(string destFileName)
	{
		FileFacade.MoveFile(path.Value, destFileName);
	}

	public Stream Open(FileMode mode)
	{ 
		return FileFacade.OpenWithMode(path.Value, mode);
	}

	public Stream Open(FileMode mode, FileAccess access)
	{ 
		return FileFacade.OpenFile(path.Value, mode, access);
	}

	public Stream Open(FileMode mode, FileAccess access, FileShare share)
	{ 
		return FileFacade.OpenWithShare(path.Value, mode, access, share);
	}

	public Stream OpenRead()
	{ 
		return FileFacade.OpenRead(path.Value);
	}

	public StreamReader OpenText()
	{ 
		return FileFacade.OpenText(path.Value);
	}

	public Stream OpenWrite()
	{ 
		return FileFacade.OpenWrite(path.Value);
	}

	public VirtualFileInfo Replace(string destinationFileName, string destinationBackupFileName)
	{
		FileFacade.ReplaceFile(path.Value, destinationFileName, destinationBackupFileName);
		// Returns an info for the destination name, not for this entry's path.
		return new VirtualFileInfo(destinationFileName);
	}

	public VirtualFileInfo Replace(string destinationFileName, string destinationBackupFileName, bool ignoreMetadataErrors)
	{
		FileFacade.ReplaceFile(path.Value, destinationFileName, destinationBackupFileName, ignoreMetadataErrors);
		return new VirtualFileInfo(destinationFileName);
	}

	public void SetAccessControl(FileSystemOptions fileSecurity)
	{
		FileFacade.SetFileSecurity(path.Value, fileSecurity);
	}
}
