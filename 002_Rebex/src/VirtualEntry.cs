/*
 * Abstract base for entries of a virtual file system, each addressed by a path and backed by a
 * node that may be loaded on first use. One constructor starts from an existing node and takes its
 * full path, while the other validates a string path and leaves the node null until
 * EnsureNodeLoaded resolves it through VfsProviderRegistry. Attribute members go through the node,
 * but the time properties go straight to FileTimes2 by path string. Equality and hashing both
 * compare the full name ignoring case, so equal entries also hash alike.
 */
using System;
using System.IO;

internal abstract class VirtualEntry
{
	protected INodePath path;

	protected INodePath initialPath;

	/// <summary>
	/// Null for entries built from a string path until EnsureNodeLoaded fills it; reassigned with
	/// whatever SetAttributes returns.
	/// </summary>
	protected INode node;

	protected VirtualEntry(INode node)
	{
		if (node == null)
		{
			throw new ArgumentNullException("node");
		}
		this.node = node;
		// Both path fields start at the node's own full path, so Name and FullName work without a
		// lookup.
		path = (initialPath = node.FullPath);
	}

	protected VirtualEntry(string path)
	{
		FileTimes2.ValidatePath(path);
		this.path = (initialPath = path);
	}

	public FileAttributes Attributes
	{
		get
		{
			EnsureNodeLoaded();
			return node.Attributes.Flags;
		}
		set
		{
			EnsureNodeLoaded();
			// Keeps the node returned by SetAttributes so later reads go through that result.
			node = node.SetAttributes(new NodeAttributes(value));
		}
	}

	public DateTime CreationTime
	{
		get
		{ 
			return FileTimes2.GetCreationTime(path.Value);
		}
		set
		{
			FileTimes2.SetCreationTime(path.Value, value);
		}
	}

	public DateTime CreationTimeUtc
	{
		get
		{ 
			return FileTimes2.GetCreationTimeUtc(path.Value);
		}
		set
		{
			FileTimes2.SetCreationTimeUtc(path.Value, value);
		}
	}

	public bool Exists
	{
		get
		{
			// Only an unloaded node triggers a lookup; a lookup failure arrives here as
			// FileNotFoundException from EnsureNodeLoaded and means the entry does not exist.
			if (node == null)
			{
				try
				{
					EnsureNodeLoaded();
				}
				catch (FileNotFoundException)
				{
					return false;
				}
			}
			return node.Exists();
		}
	}

	public string Name
	{
		get
		{
			return path.Name;
		}
	}

	public string FullName
	{ 
		get
		{
			return path.Value;
		}
	}

	public DateTime LastAccessTime
	{
		get
		{ 
			return FileTimes2.GetLastWriteTime(path.Value);
		}
		set
		{
			FileTimes2.SetLastWriteTime(path.Value, value);
		}
	}

	public DateTime LastAccessTimeUtc
	{
		get
		{ 
			return FileTimes2.GetLastWriteTimeUtc(path.Value);
		}
		set
		{
			FileTimes2.SetLastWriteTimeUtc(path.Value, value);
		}
	}

	public DateTime LastWriteTime
	{
		get
		{ 
			return FileTimes2.GetLastAccessTime(path.Value);
		}
		set
		{
			FileTimes2.SetLastAccessTime(path.Value, value);
		}
	}

	public DateTime LastWriteTimeUtc
	{
		get
		{ 
			return FileTimes2.GetLastAccessTimeUtc(path.Value);
		}
		set
		{
			FileTimes2.SetLastAccessTimeUtc(path.Value, value);
		}
	}

	public string ParentName
	{
		get
		{
			return path.ParentName;
		}
	}

	public void Refresh()
	{
	}

	public override bool Equals(object obj)
	{
		if (obj == null)
		{
			return false;
		}
		if ((object)this == obj)
		{
			return true;
		}
		if (obj is VirtualEntry other)
		{
			return IsSameEntry(other);
		}
		return false;
	}

	public override int GetHashCode()
	{
		// Uses the same ignore-case rule as IsSameEntry, so "A/b" and "a/B" compare equal and give
		// the same hash.
		return StringComparer.OrdinalIgnoreCase.GetHashCode(FullName);
	}

	public override string ToString()
	{
		return path.Value;
	}

	protected bool IsSameEntry(VirtualEntry other)
	{
		return other.FullName.Equals(FullName, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Any exception from the registry lookup becomes FileNotFoundException carrying the path,
	/// which Exists depends on to report false.
	/// </summary>
	protected void EnsureNodeLoaded()
	{
		if (node != null)
		{
			return;
		}
		try
		{
			node = VfsProviderRegistry.GetNode(path);
		}
		catch (Exception)
		{
			throw new FileNotFoundException(path.Value);
		}
	}
}
