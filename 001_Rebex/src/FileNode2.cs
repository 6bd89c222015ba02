/*
 * A file-kind node that is never lazy; resolving it under a parent yields a new FileNode2 with the
 * same name, provider, attributes, timestamps and user data.
 */
using System.Collections;
using System.Collections.Generic;

internal class FileNode2 : VfsNode3, DirectoryHandle, VfsNode, IEnumerable<VfsNode>, IEnumerable
{
	public FileNode2(string name, Attachment parent = null, IVfsProvider provider = null, NodeAttributes attributes = null, FileTimes timestamps = null, object userData = null)
		: base(name, NodeKind.File, parent, provider, attributes, false, timestamps, userData)
	{
	}

	protected override VfsNode ResolveChild(Attachment parent) => new FileNode2(Name, parent, Provider, Attributes, Timestamps, UserData);
}
