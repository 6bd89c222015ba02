/*
 * Wraps an existing node under an alias path and a parent. Kind, flags, enumeration, extended
 * properties and change notifications go to the wrapped node, while size, attributes, timestamps,
 * content and the structural operations go to the store. The store is the given provider, or
 * otherwise the parent's. WrapNode returns the node itself when its path already equals the alias;
 * otherwise it unwraps an ExtendedNode and builds the subclass registered for the node's kind.
 * Equality and hashing use the alias path only, and OnInvalidate marks the path stale so the next
 * Path read fetches it again from the store.
 */
using System;
using System.Collections;
using System.Collections.Generic;

internal abstract class NodeBase : VfsNode, IEnumerable<VfsNode>, IEnumerable, IChangeNotifiable, ExtendedNode, IEquatable<NodeBase>
{
	static NodeBase()
	{
		// Maps each node kind to its wrapper constructor. WrapNode indexes this map by node.Kind,
		// so a kind without an entry throws KeyNotFoundException there.
		NodeBase.factories = new Dictionary<NodeKind, Func<VfsNode, NodePath, VfsNode, IVfsProvider, VfsNode>>
		{
			{
				NodeKind.Directory,
				(node, aliasPath, parent, fileSystem) => new LinkedFolderNode(node as Attachment, aliasPath, parent, fileSystem)
			},
			{
				NodeKind.File,
				(node, aliasPath, parent, fileSystem) => new LinkedFileNode(node as DirectoryHandle, aliasPath, parent, fileSystem)
			},
			{
				NodeKind.Link,
				(node, aliasPath, parent, fileSystem) => new ForwardingNode(node as DirectoryNode, aliasPath, parent, fileSystem)
			}
		};
	}
	protected NodeBase(VfsNode node, NodePath aliasPath, VfsNode parent, IVfsProvider fileSystem)
	{
		if (node == null)
		{
			throw new ArgumentNullException("vfsNode");
		}
		if (aliasPath == null)
		{
			throw new ArgumentNullException("aliasPath");
		}
		this.node = node;
		this.AliasPath = aliasPath;
		this.parent = parent;
		// With no provider passed in, the parent's provider is used, so a parent is required in
		// that case.
		this.store = (fileSystem ?? parent.Provider);
		// Falls back to a no-op notifier so that OnClose, OnReset, OnSetProvider and OnInvalidate never need a null
		// check.
		this.notifiable = (node as IChangeNotifiable) ?? NullVisitor.Instance;
		// This is null when the wrapped node lacks the extended interface; CacheStore and GetNode
		// check for that.
		this.extended = node as ExtendedNode;
		this.pathDirty = false;
	}
	public NodePath AliasPath
	{
		get
		{
			return this.path;
		}
		private set
		{
			this.path = value;
		}
	}
	public VfsNode Parent
	{
		get
		{
			return this.parent;
		}
	}
	/// <summary>
	/// Two wrappers are equal when their alias paths are equal, whatever node or parent they wrap.
	/// </summary>
	public bool Equals(NodeBase other)
	{
		if (other is null)
		{
			return false;
		}
		if (object.ReferenceEquals(this, other))
		{
			return true;
		}
		return object.Equals(this.AliasPath, other.AliasPath);
	}
	public void OnClose()
	{
		this.notifiable.OnClose();
	}
	public void OnReset()
	{
		this.notifiable.OnReset();
	}
	public void OnSetProvider(IVfsProvider fileSystem)
	{
		this.notifiable.OnSetProvider(fileSystem);
	}
	public void OnInvalidate()
	{
		// Marks the path stale, so the next Path read asks the store for it again.
		this.pathDirty = true;
		this.notifiable.OnInvalidate();
	}
	public IEnumerator<VfsNode> GetEnumerator()
	{
		return ((IEnumerable<VfsNode>)this.node).GetEnumerator();
	}
	IEnumerator IEnumerable.GetEnumerator()
	{
		return ((IEnumerable)this.node).GetEnumerator();
	}
	public IVfsProvider Provider
	{
		get
		{
			return this.store;
		}
	}
	public string ProviderName
	{
		get
		{
			return this.store.Description;
		}
	}
	public string Name
	{
		get
		{
			return this.AliasPath.Name;
		}
	}
	public string FullPath
	{
		get
		{
			return this.AliasPath.FullPath;
		}
	}
	public NodePath Path
	{
		get
		{
			// The flag is cleared before the store call, so a reentrant read during ToNode sees the
			// old path.
			if (this.pathDirty)
			{
				this.pathDirty = false;
				// ToNode receives this wrapper, and its result becomes the new alias path, which
				// Name and FullPath also read.
				this.AliasPath = this.Provider.ToNode(this);
			}
			return this.AliasPath;
		}
	}
	public NodeKind Kind
	{
		get
		{
			return this.node.Kind;
		}
	}
	public VfsNode Underlying
	{
		get
		{
			return this.Parent;
		}
	}
	public bool IsDirectory
	{
		get
		{
			return this.node.IsDirectory;
		}
	}
	public bool IsLazy
	{
		get
		{
			return this.AliasPath.IsFolder;
		}
	}
	public bool IsFile
	{
		get
		{
			return this.node.IsFile;
		}
	}
	public bool IsLink
	{
		get
		{
			return this.node.IsLink;
		}
	}
	public long Size
	{
		get
		{
			// Size, Attributes and Timestamps are not cached; each read asks the provider again.
			return this.Provider.GetLength(this);
		}
	}
	public NodeAttributes Attributes
	{
		get
		{
			return this.Provider.GetAttributes(this);
		}
	}
	public FileTimes Timestamps
	{
		get
		{
			return this.Provider.Resolve(this);
		}
	}
	public bool IsMissing
	{
		get
		{
			return !this.Exists();
		}
	}
	public object UserData
	{
		get
		{
			return this.tag;
		}
		set
		{
			this.tag = value;
		}
	}
	public IEnumerable<VfsNode> EnumerateChildren()
	{
		return this.Provider.GetChildren<VfsNode>(this, NodeKind.All);
	}
	public IEnumerable<VfsNode> EnumerateChildren(NodeKind type)
	{
		return this.Provider.GetChildren<VfsNode>(this, type);
	}
	public FileContent OpenContent(AccessOptions kinds)
	{
		return this.Provider.Lookup(this, kinds);
	}
	public VfsNode Create()
	{
		return this.Provider.Create(this.Parent, this);
	}
	public VfsNode ResolveTarget()
	{
		return this.Provider.DetachNode(this);
	}
	public VfsNode GetChild(string name)
	{
		return this.Provider.Child(this, name);
	}
	public VfsNode MoveTo(VfsNode alias)
	{
		return this.Provider.Move(this, alias);
	}
	public VfsNode CopyTo(VfsNode collectionNode)
	{
		return this.Provider.Join(this, collectionNode);
	}
	public VfsNode SetContent(FileContent file)
	{
		return this.Provider.SetContent(this, file);
	}
	public VfsNode SetAttributes(NodeAttributes directory)
	{
		return this.Provider.Insert(this, directory);
	}
	public VfsNode SetTimestamps(FileTimes collection)
	{
		return this.Provider.Attach(this, collection);
	}
	public bool Exists()
	{
		// Existence is decided by the provider's INodeQuery check, so a provider without that
		// interface makes the cast throw InvalidCastException.
		return ((INodeQuery)this.Provider).CanAdoptNode(this);
	}
	public VfsNode Navigate(Attachment autoCommit)
	{
		return this;
	}
	public bool AllDescendantsMatch(Func<VfsNode, bool> predicate)
	{
		return this.node.AllDescendantsMatch(predicate);
	}
	public NodePath GetResolvedPath()
	{
		return NodeUtilities.ComputePath(this);
	}
	public IPropertyStore CacheStore
	{
		get
		{
			ExtendedNode extendedNode = this.extended;
			if (extendedNode != null)
			{
				return extendedNode.CacheStore;
			}
			return null;
		}
	}
	/// <summary>
	/// Hands back the innermost node: the extended node's own GetNode when there is one, otherwise
	/// the wrapped node.
	/// </summary>
	public VfsNode GetNode()
	{
		ExtendedNode extendedNode = this.extended;
		if (extendedNode != null)
		{
			return extendedNode.GetNode();
		}
		return this.node;
	}
	/// <summary>
	/// Unlike GetNode, this always returns the directly wrapped node.
	/// </summary>
	public VfsNode GetTarget()
	{
		return this.node;
	}
	public override bool Equals(object obj)
	{
		if (obj is null)
		{
			return false;
		}
		if (object.ReferenceEquals(this, obj))
		{
			return true;
		}
		// Requires the exact same runtime type. A ForwardingNode and a LinkedFileNode with equal
		// alias paths are unequal here, though Equals(NodeBase) would call them equal.
		if (obj.GetType() != base.GetType())
		{
			return false;
		}
		return this.Equals((NodeBase)obj);
	}
	public override string ToString()
	{
		return StringFormatter.Format("Path: {0}, Type: {1}", new object[] { this.AliasPath, this.Kind });
	}
	public override int GetHashCode()
	{
		// Hashes on AliasPath alone, matching Equals.
		if (this.AliasPath != null)
		{
			return this.AliasPath.GetHashCode();
		}
		return 0;
	}
	public static bool operator ==(NodeBase left, NodeBase right)
	{
		// object.Equals handles null on either side and then calls the overridden Equals(object).
		return object.Equals(left, right);
	}
	public static bool operator !=(NodeBase left, NodeBase right)
	{
		return !object.Equals(left, right);
	}
	public static VfsNode WrapNode(VfsNode node, NodePath aliasPath, VfsNode parent, IVfsProvider fileSystem, bool forceWrap = false)
	{
		if (node == null)
		{
			throw new ArgumentNullException("node");
		}
		if (aliasPath == null)
		{
			throw new ArgumentNullException("aliasPath");
		}
		// Rejects the empty path as an alias target.
		if (aliasPath == NodePath.Root)
		{
			throw new ArgumentException("aliasPath");
		}
		// Unless forceWrap is set, a node already at the alias path is returned unwrapped.
		if (!forceWrap && node.Path == aliasPath)
		{
			return node;
		}
		ExtendedNode extendedNode = node as ExtendedNode;
		// Unwraps one level so the new wrapper wraps the inner node rather than another wrapper;
		// the factory is still chosen by the outer node's kind.
		VfsNode source = extendedNode != null ? extendedNode.GetNode() : node;
		return NodeBase.factories[node.Kind](source, aliasPath, parent, fileSystem);
	}
	public PropertyStore ExtendedProperties
	{
		get
		{
			return this.node.ExtendedProperties;
		}
		set
		{
			this.node.ExtendedProperties = value;
		}
	}
	private static readonly Dictionary<NodeKind, Func<VfsNode, NodePath, VfsNode, IVfsProvider, VfsNode>> factories;
	private readonly VfsNode parent;
	private readonly IChangeNotifiable notifiable;
	private readonly ExtendedNode extended;
	/// <summary>
	/// This is the wrapped node; kind, flags, enumeration and extended properties are read through
	/// it.
	/// </summary>
	private readonly VfsNode node;
	private readonly IVfsProvider store;
	private bool pathDirty;
	private NodePath path;
	private object tag;
}
