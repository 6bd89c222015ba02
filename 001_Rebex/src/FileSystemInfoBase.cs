using System;
using System.IO;

/// <summary>
/// Equality and hashing both use the full path with ordinal case-insensitive comparison, so paths
/// differing only in letter case are the same key in hash sets and dictionaries.
/// </summary>
internal abstract class FileSystemInfoBase
{
	protected FileSystemInfoBase(VfsNode node)
	{
		bool flag;
		if (node == null)
		{
			flag = true;
		}
		else
		{
			flag = false;
		}
		if (flag)
		{
			throw new ArgumentNullException("node");
		}
		this.Node = node;
		// The resolved path is kept in both fields, so both start equal.
		this.OriginalPathRef = (this.PathRef = node.Path);
	}

	protected FileSystemInfoBase(string path)
	{
		FileTimeHelper.ValidatePath(path);
		this.OriginalPathRef = (this.PathRef = (NodePath)path);
	}

	public string DirectoryName
	{
		get
		{
			return this.PathRef.wwl;
		}
	}

	public string FullName
	{
		get
		{
			return this.PathRef.FullPath;
		}
	}

	public string Name
	{
		get
		{
			return this.PathRef.Name;
		}
	}

	/// <summary>
	/// Does nothing; a node already looked up is never fetched again.
	/// </summary>
	public void Refresh()
	{
	}

	public FileAttributes Attributes
	{
		get
		{
			this.EnsureNode();
			return this.Node.Attributes.FileAttributes;
		}
		set
		{
			this.EnsureNode();
			// The node's setter returns a node, and that result replaces the held one, so later
			// reads see the new attributes.
			this.Node = this.Node.SetAttributes(new NodeAttributes(value));
		}
	}

	public bool Exists
	{
		get
		{
			bool flag;
			if (this.Node != null)
			{
				flag = false;
			}
			else
			{
				flag = true;
			}
			if (flag)
			{
				// The lookup is needed only while Node is null; a missing node reads as false
				// instead of throwing.
				try
				{
					this.EnsureNode();
				}
				catch (FileNotFoundException)
				{
					return false;
				}
			}
			return this.Node.Exists();
		}
	}

	public DateTime CreationTime
	{
		get
		{
			// Timestamps always go to the helper by full path and never use the cached node.
			return FileTimeHelper.GetCreationTime(this.PathRef.FullPath);
		}
		set
		{
			FileTimeHelper.SetCreationTime(this.PathRef.FullPath, value);
		}
	}

	public DateTime CreationTimeUtc
	{
		get
		{
			return FileTimeHelper.GetCreationTimeUtc(this.PathRef.FullPath);
		}
		set
		{
			FileTimeHelper.SetCreationTimeUtc(this.PathRef.FullPath, value);
		}
	}

	public DateTime LastAccessTime
	{
		get
		{
			return FileTimeHelper.GetLastAccessTime(this.PathRef.FullPath);
		}
		set
		{
			FileTimeHelper.SetLastAccessTime(this.PathRef.FullPath, value);
		}
	}

	public DateTime LastAccessTimeUtc
	{
		get
		{
			return FileTimeHelper.GetLastAccessTimeUtc(this.PathRef.FullPath);
		}
		set
		{
			FileTimeHelper.SetLastAccessTimeUtc(this.PathRef.FullPath, value);
		}
	}

	public DateTime LastWriteTime
	{
		get
		{
			return FileTimeHelper.GetLastWriteTime(this.PathRef.FullPath);
		}
		set
		{
			FileTimeHelper.SetLastWriteTime(this.PathRef.FullPath, value);
		}
	}

	public DateTime LastWriteTimeUtc
	{
		get
		{
			return FileTimeHelper.GetLastWriteTimeUtc(this.PathRef.FullPath);
		}
		set
		{
			FileTimeHelper.SetLastWriteTimeUtc(this.PathRef.FullPath, value);
		}
	}

	protected bool IsSamePath(FileSystemInfoBase other)
	{
		return other.FullName.Equals(this.FullName, StringComparison.OrdinalIgnoreCase);
	}

	public override int GetHashCode()
	{
		return StringComparer.OrdinalIgnoreCase.GetHashCode(this.FullName);
	}

	public override string ToString()
	{
		return this.PathRef.FullPath;
	}

	protected void EnsureNode()
	{
		bool flag;
		if (this.Node != null)
		{
			flag = false;
		}
		else
		{
			flag = true;
		}
		if (!flag)
		{
			return;
		}
		// Any failure from the provider lookup is reported as FileNotFoundException carrying the
		// full path, and Node stays null, so the next call retries the lookup.
		try
		{
			this.Node = ProviderRegistry.GetNode(this.PathRef);
		}
		catch (Exception)
		{
			throw new FileNotFoundException(this.PathRef.FullPath);
		}
	}

	public override bool Equals(object obj)
	{
		if (obj == null)
		{
			return false;
		}
		if (object.ReferenceEquals(this, obj))
		{
			return true;
		}
		FileSystemInfoBase other = obj as FileSystemInfoBase;
		if (other == null)
		{
			return false;
		}
		return this.IsSamePath(other);
	}

	protected NodePath PathRef;

	protected NodePath OriginalPathRef;

	protected VfsNode Node;
}
