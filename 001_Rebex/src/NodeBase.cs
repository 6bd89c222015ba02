using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Wraps an existing node under an alias path; content and state questions go to the store, while
/// kind and flags come from the wrapped node.
/// </summary>
internal abstract class NodeBase : VfsNode, IEnumerable<VfsNode>, IEnumerable, IChangeNotifiable, ExtendedNode, IEquatable<NodeBase>
{
	static NodeBase()
	{
		// Picks the wrapper type for each node kind; a kind not in this table makes WrapNode throw
		// KeyNotFoundException.
		NodeBase.factories = new Dictionary<NodeKind, Func<VfsNode, NodePath, VfsNode, IVfsProvider, VfsNode>>
		{
			{
				NodeKind.nno,
				(node, aliasPath, parent, fileSystem) => new LinkedFolderNode(node as Attachment, aliasPath, parent, fileSystem)
			},
			{
				NodeKind.nnn,
				(node, aliasPath, parent, fileSystem) => new LinkedFileNode(node as DirectoryHandle, aliasPath, parent, fileSystem)
			},
			{
				NodeKind.nnp,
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
		this.Path = aliasPath;
		this.parent = parent;
		// With no provider given, the parent's store is used, so parent must then be non-null.
		this.store = (fileSystem ?? parent.Store);
		// Falls back to a no-op notifier so that Prepare, Commit, Bind and Seal never need a null
		// check.
		this.notifiable = (node as IChangeNotifiable) ?? NullVisitor.Instance;
		this.extended = node as ExtendedNode;
		this.pathDirty = false;
	}
	public NodePath Path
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
	/// <summary>
	/// Returns the parent passed at construction, not the wrapped node.
	/// </summary>
	public VfsNode BaseNode
	{
		get
		{
			return this.parent;
		}
	}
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
		// Two wrappers are equal when their alias paths are equal, whatever nodes they wrap.
		return object.Equals(this.Path, other.Path);
	}
	public void Prepare()
	{
		this.notifiable.Prepare();
	}
	public void Commit()
	{
		this.notifiable.Commit();
	}
	public void Bind(IVfsProvider fileSystem)
	{
		this.notifiable.Bind(fileSystem);
	}
	public void Seal()
	{
		// Marks the path stale, so the next CurrentPath read asks the store for it again.
		this.pathDirty = true;
		this.notifiable.Seal();
	}
	public IEnumerator<VfsNode> GetEnumerator()
	{
		return ((IEnumerable<VfsNode>)this.node).GetEnumerator();
	}
	IEnumerator IEnumerable.GetEnumerator()
	{
		return ((IEnumerable)this.node).GetEnumerator();
	}
	public IVfsProvider Store
	{
		get
		{
			return this.store;
		}
	}
	public string StoreName
	{
		get
		{
			return this.store.yvn;
		}
	}
	public string Name
	{
		get
		{
			return this.Path.wwf;
		}
	}
	public string Location
	{
		get
		{
			return this.Path.wwl;
		}
	}
	public NodePath CurrentPath
	{
		get
		{
			// The flag is cleared before the store call, so a reentrant read during uxw sees the
			// old path.
			if (this.pathDirty)
			{
				this.pathDirty = false;
				this.Path = this.Store.uxw(this);
			}
			return this.Path;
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
			return this.BaseNode;
		}
	}
	public bool IsHidden
	{
		get
		{
			return this.node.IsHidden;
		}
	}
	public bool IsVirtual
	{
		get
		{
			return this.Path.wwq;
		}
	}
	public bool IsDeleted
	{
		get
		{
			return this.node.IsDeleted;
		}
	}
	public bool IsContainer
	{
		get
		{
			return this.node.IsContainer;
		}
	}
	public long Size
	{
		get
		{
			return this.Store.uxn(this);
		}
	}
	public NodeAttributes Options
	{
		get
		{
			return this.Store.uxp(this);
		}
	}
	public FileTimes Attributes
	{
		get
		{
			return this.Store.uxr(this);
		}
	}
	public bool IsNotEmpty
	{
		get
		{
			return !this.IsEmpty();
		}
	}
	public object Tag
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
	public IEnumerable<VfsNode> GetChildren()
	{
		return this.Store.uxv<VfsNode>(this, NodeKind.nnq);
	}
	public IEnumerable<VfsNode> GetChildren(NodeKind type)
	{
		return this.Store.uxv<VfsNode>(this, type);
	}
	public FileContent OpenStream(AccessOptions kinds)
	{
		return this.Store.uxh(this, kinds);
	}
	public VfsNode Create()
	{
		return this.Store.Create(this.BaseNode, this);
	}
	public VfsNode GetRoot()
	{
		return this.Store.xdq(this);
	}
	public VfsNode GetChild(string name)
	{
		return this.Store.xdo(this, name);
	}
	public VfsNode Append(VfsNode alias)
	{
		return this.Store.xdp(this, alias);
	}
	public VfsNode Replace(VfsNode collectionNode)
	{
		return this.Store.uwz(this, collectionNode);
	}
	public VfsNode WithContent(FileContent file)
	{
		return this.Store.uxj(this, file);
	}
	public VfsNode WithOptions(NodeAttributes directory)
	{
		return this.Store.uxl(this, directory);
	}
	public VfsNode WithAttributes(FileTimes collection)
	{
		return this.Store.uxt(this, collection);
	}
	public bool IsEmpty()
	{
		return ((INodeQuery)this.Store).uyf(this);
	}
	public VfsNode Detach(Attachment autoCommit)
	{
		return this;
	}
	public bool HasMatch(Func<VfsNode, bool> predicate)
	{
		return this.node.HasMatch(predicate);
	}
	public NodePath GetRawPath()
	{
		return NodeUtilities.cjb(this);
	}
	public IPropertyStore Owner
	{
		get
		{
			ExtendedNode extendedNode = this.extended;
			if (extendedNode != null)
			{
				return extendedNode.Owner;
			}
			return null;
		}
	}
	public VfsNode GetUnderlyingNode()
	{
		ExtendedNode extendedNode = this.extended;
		if (extendedNode != null)
		{
			return extendedNode.GetUnderlyingNode();
		}
		return this.node;
	}
	public VfsNode GetVfsNode()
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
		// Requires the exact same runtime type, so a folder wrapper and a file wrapper on the same
		// path are unequal.
		if (obj.GetType() != base.GetType())
		{
			return false;
		}
		return this.Equals((NodeBase)obj);
	}
	public override string ToString()
	{
		return StringFormatter.usy("Path: {0}, Type: {1}", new object[] { this.Path, this.Kind });
	}
	public override int GetHashCode()
	{
		// Hashes on Path alone, matching Equals.
		if (this.Path != null)
		{
			return this.Path.GetHashCode();
		}
		return 0;
	}
	public static bool operator ==(NodeBase left, NodeBase right)
	{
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
		// Rejects the pvk path as an alias target.
		if (aliasPath == NodePath.pvk)
		{
			throw new ArgumentException("aliasPath");
		}
		// A node already at the alias path is returned as it is unless wrapping is forced.
		if (!forceWrap && node.CurrentPath == aliasPath)
		{
			return node;
		}
		ExtendedNode extendedNode = node as ExtendedNode;
		// Unwraps one level first, so wrapping an alias does not stack a second wrapper on top.
		VfsNode source = extendedNode != null ? extendedNode.GetUnderlyingNode() : node;
		return NodeBase.factories[node.Kind](source, aliasPath, parent, fileSystem);
	}
	public PropertyStore Metadata
	{
		get
		{
			return this.node.Metadata;
		}
	}
	private static readonly Dictionary<NodeKind, Func<VfsNode, NodePath, VfsNode, IVfsProvider, VfsNode>> factories;
	private readonly VfsNode parent;
	private readonly IChangeNotifiable notifiable;
	private readonly ExtendedNode extended;
	private readonly VfsNode node;
	private readonly IVfsProvider store;
	private bool pathDirty;
	private NodePath path;
	private object tag;
}
