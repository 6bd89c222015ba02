/*
 * A directory-kind node whose child listings and insertions are delegated to its provider;
 * AddChild accepts only nodes whose parent is still the detached sentinel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rebex.IO.FileSystem;

internal class FolderNode : VfsNode3, Attachment, VfsNode, IEnumerable<VfsNode>, IEnumerable
{
	public const string DuplicateParentMessage = "The node already has an existing parent  - ";

	public FolderNode(string name, Attachment parent = null, IVfsProvider provider = null, NodeAttributes attributes = null, bool isLazy = false, FileTimes timestamps = null, object userData = null)
		: base(name, NodeKind.Directory, parent, provider, attributes, isLazy, timestamps, userData)
	{
	}

	public IEnumerable<Attachment> GetFolderChildren() => Provider.GetChildren<Attachment>(this, NodeKind.Directory);

	public IEnumerable<DirectoryHandle> GetFileChildren() => Provider.GetChildren<DirectoryHandle>(this, NodeKind.File);

	public virtual VfsNode AddChild(VfsNode newNode)
	{
		if (newNode == null)
		{
			throw new ArgumentNullException(nameof(newNode));
		}

		// This compares references against the shared detached instance, so a node already
		// attached anywhere is rejected with a FileSystemException that names it.
		if (!ReferenceEquals(newNode.Parent, DetachedNode.Instance))
		{
			throw new FileSystemException(DuplicateParentMessage + newNode.Name);
		}

		return Provider.Create(this, newNode);
	}

	public IVfsProvider CreateWrapper()
	{
		// Each call builds a fresh NodeRegistry and a new scope provider over this folder, passing
		// the marker singleton as the value to name.
		var registry = new NodeRegistry();
		return new NodeScopeProvider(this, registry.GetUniqueName<FolderNode.ChildKindMarker>(FolderNode.ChildKindMarker.Instance));
	}

	protected override VfsNode ResolveChild(Attachment parent) => new FolderNode(Name, parent, Provider, Attributes, IsLazy, Timestamps, UserData);

	private class ChildKindMarker
	{
		public static readonly FolderNode.ChildKindMarker Instance = new FolderNode.ChildKindMarker();
	}
}
