/*
 * Serializes every overridden provider operation through one private monitor. Each override takes
 * the lock, forwards the call unchanged to the FileSystemProxy base and returns the result, so
 * calls made through the same instance run one at a time. The only state this class adds is the
 * lock object, which the constructor creates and nothing replaces. Reparent is the one override
 * that does not lock. Calls made directly on the wrapped provider, or through another wrapper, are
 * not covered by this lock.
 */
using System.Collections.Generic;

class LockedProvider : FileSystemProxy
{
    /// <summary>
    /// Private and readonly, so no outside code can lock on it or swap it. A C# lock is reentrant
    /// for the thread that holds it, so a base implementation that calls back into another override
    /// of this instance on the same thread does not deadlock.
    /// </summary>
    private readonly object lockObject;

    #region Constructors

    public LockedProvider(IDocumentEvents vfsProvider) :
        base(vfsProvider)
    {
        // Each instance gets its own lock object, so two LockedProvider instances never block each
        // other, even when they wrap the same provider.
        this.lockObject = new object();
    }

    #endregion

    #region Public Methods and Operators
    
    /// <summary>
    /// Property reads are locked too, so a read cannot interleave with a write made through this
    /// instance. The lock covers only the getter; any later use of the returned collection runs
    /// unlocked.
    /// </summary>
    public override ChildCollection Document
    {
        get
        {
            lock (this.lockObject)
            {
                return base.Document;
            }
        }
    }

    public override string DetachedName2
    {
        get
        {
            lock (this.lockObject)
            {
                return base.DetachedName2;
            }
        }
    }
    
    #endregion

    #region Operations

    /// <summary>
    /// The node overload and the path overload of Create share the same lock, so mixing both styles
    /// from several threads is still serialized.
    /// </summary>
    public override INode Create(INode parentNode, INode childNode)
    {
        lock (this.lockObject) {
            return base.Create(parentNode, childNode);
        }
    }

    public override INode Create(INodePath parentPath, INode childNode)
    {
        lock (this.lockObject) {
            return base.Create(parentPath, childNode);
        }
    }

    public override INode SelectNode(INodePath vfsPath)
    {
        lock (this.lockObject) {
            return base.SelectNode(vfsPath);
        }
    }

    public override TEntry SelectNode<TEntry>(INodePath vfsPath)
    {
        lock (this.lockObject) {
            return base.SelectNode<TEntry>(vfsPath);
        }
    }

    public override INode AddChild(INode sourceNode, INode destinationNode)
    {
        lock (this.lockObject) {
            return base.AddChild(sourceNode, destinationNode);
        }
    }

    public override INode AddChildPath(INode sourceNode, INodePath destPath)
    {
        lock (this.lockObject) {
            return base.AddChildPath(sourceNode, destPath);
        }
    }

    public override INode AddChildByPath(INodePath sourcePath, INode destinationNode)
    {
        lock (this.lockObject) {
            return base.AddChildByPath(sourcePath, destinationNode);
        }
    }

    public override INodePath GetPath(INode node)
    {
        lock (this.lockObject) {
            return base.GetPath(node);
        }
    }

    public override INode RemoveNode(INode node)
    {
        lock (this.lockObject) {
            return base.RemoveNode(node);
        }
    }

    public override INode RemoveNodePath(INodePath vfsPath)
    {
        lock (this.lockObject) {
            return base.RemoveNodePath(vfsPath);
        }
    }

    public override bool HasNode(INode vfsNode)
    {
        lock (this.lockObject) {
            return base.HasNode(vfsNode);
        }
    }

    public override bool HasPath(INodePath vfsPath)
    {
        lock (this.lockObject) {
            return base.HasPath(vfsPath);
        }
    }

    /// <summary>
    /// The lock is released as soon as the sequence is returned. If the base produces it lazily,
    /// the caller's enumeration runs outside the lock.
    /// </summary>
    public override IEnumerable<TOrEntry> GetChildren<TOrEntry>(INode vfsParent, SearchScope entryTypeFilter = SearchScope.Default2)
    {
        lock (this.lockObject) {
            return base.GetChildren<TOrEntry>(vfsParent, entryTypeFilter);
        }
    }

    public override IEnumerable<TOrEntry> GetChildrenByPath<TOrEntry>(INodePath vfsPath, SearchScope entryTypeFilter = SearchScope.Default2)
    {
        lock (this.lockObject) {
            return base.GetChildrenByPath<TOrEntry>(vfsPath, entryTypeFilter);
        }
    }

    public override NodeAttributes GetProperty(INode vfsNode)
    {
        lock (this.lockObject) {
            return base.GetProperty(vfsNode);
        }
    }

    public override NodeAttributes GetPropertyByPath(INodePath vfsPath)
    {
        lock (this.lockObject) {
            return base.GetPropertyByPath(vfsPath);
        }
    }

    public override FileTimes GetAttribute(INode vfsNode)
    {
        lock (this.lockObject) {
            return base.GetAttribute(vfsNode);
        }
    }

    public override FileTimes GetAttributeByPath(INodePath vfsPath)
    {
        lock (this.lockObject) {
            return base.GetAttributeByPath(vfsPath);
        }
    }

    public override long GetSize(INode vfsNode)
    {
        lock (this.lockObject) {
            return base.GetSize(vfsNode);
        }
    }

    public override long GetSizeByPath(INodePath vfsPath)
    {
        lock (this.lockObject) {
            return base.GetSizeByPath(vfsPath);
        }
    }

    public override IEnumerable<INode> SelectNodes(IEnumerable<INodePath> vfsPaths)
    {
        lock (this.lockObject) {
            return base.SelectNodes(vfsPaths);
        }
    }

    public override IEnumerable<TOrEntry> SelectNodes<TOrEntry>(IEnumerable<INodePath> vfsPaths)
    {
        lock (this.lockObject) {
            return base.SelectNodes<TOrEntry>(vfsPaths);
        }
    }

    /// <summary>
    /// Generic members are wrapped the same way: TValue passes through untouched and only the call
    /// itself is serialized.
    /// </summary>
    public override TValue GetValue<TValue>(object fromOrigin, string path) {
        lock (this.lockObject) {
            return base.GetValue<TValue>(fromOrigin,path);
        }
    }

    public override NodeInfo GetNodeEntry(INode vfsNode, AccessOptions options)
    {
        lock (this.lockObject) {
            return base.GetNodeEntry(vfsNode, options);
        }
    }

    public override NodeInfo GetEntry(INodePath vfsPath, AccessOptions options)
    {
        lock (this.lockObject) {
            return base.GetEntry(vfsPath, options);
        }
    }

    public override IGroupNode GetRoot()
    {
        lock (this.lockObject) {
            return base.GetRoot();
        }
    }

    public override IGroupNode CreateElementNode(string name, IGroupNode parent, NodeAttributeStore attributes)
    {
        lock (this.lockObject) {
            return base.CreateElementNode(name, parent, attributes);
        }
    }

    public override FileHandle CreateAttributeNode(string name, IGroupNode parent, NodeAttributeStore attributes)
    {
        lock (this.lockObject) {
            return base.CreateAttributeNode(name, parent, attributes);
        }
    }

    public override IParentNode CreateTextNode(string name, IGroupNode parent, NodeAttributeStore attributes)
    {
        lock (this.lockObject) {
            return base.CreateTextNode(name, parent, attributes);
        }
    }

    /// <summary>
    /// A move through this instance runs as one locked step, so no other call through the same
    /// instance can run between its start and its end.
    /// </summary>
    public override INode MoveNode(INode sourceNode, INode destinationNode)
    {
        lock (this.lockObject) {
            return base.MoveNode(sourceNode, destinationNode);
        }
    }

    public override INode MoveNodePath(INodePath sourcePath, INodePath destPath)
    {
        lock (this.lockObject) {
            return base.MoveNodePath(sourcePath, destPath);
        }
    }

    public override INode MoveNodeToPath(INode sourceNode, INodePath destPath)
    {
        lock (this.lockObject) {
            return base.MoveNodeToPath(sourceNode, destPath);
        }
    }

    public override INode MoveNodeFromPath(INodePath sourcePath, INode destinationNode)
    {
        lock (this.lockObject) {
            return base.MoveNodeFromPath(sourcePath, destinationNode);
        }
    }

    /// <summary>
    /// Attaching is serialized with the operations, so no call through this instance runs while the
    /// base is in the middle of Attach.
    /// </summary>
    public override void Attach(IDocumentEvents lifecycleServices)
    {
        lock (this.lockObject)
        {
            base.Attach(lifecycleServices);
        }
    }

    /// <summary>
    /// Runs the inherited EnsureNotDisposed check without taking the lock, then returns a fresh
    /// LockedProvider around the given provider. That wrapper has its own lock, so it does not
    /// serialize with this one.
    /// </summary>
    public override IDocumentEvents Reparent(IDocumentEvents vfsProvider)
    {
        this.EnsureNotDisposed();
        return new LockedProvider(vfsProvider);
    }

    public override INode FindChild(INode vfsParent, string childName)
    {
        lock (this.lockObject) {
            return base.FindChild(vfsParent, childName);
        }
    }

    public override INode FindChildByPath(INodePath vfsParentPath, string childName)
    {
        lock (this.lockObject) {
            return base.FindChildByPath(vfsParentPath, childName);
        }
    }

    public override INode SetProperty(INode vfsNode, NodeAttributes attributes)
    {
        lock (this.lockObject) {
            return base.SetProperty(vfsNode, attributes);
        }
    }

    public override INode SetPropertyByPath(INodePath vfsPath, NodeAttributes attributes)
    {
        lock (this.lockObject) {
            return base.SetPropertyByPath(vfsPath, attributes);
        }
    }

    public override INode SetAttribute(INode vfsNode, FileTimes times)
    {
        lock (this.lockObject) {
            return base.SetAttribute(vfsNode, times);
        }
    }

    public override INode SetAttributeByPath(INodePath vfsPath, FileTimes times)
    {
        lock (this.lockObject) {
            return base.SetAttributeByPath(vfsPath, times);
        }
    }

    /// <summary>
    /// The lock expands to try/finally, so an exception thrown by the base still releases the lock
    /// before it reaches the caller.
    /// </summary>
    public override void SetValue<TValue>(object fromOrigin, string path, TValue value)
    {
        lock (this.lockObject) {
            base.SetValue<TValue>(fromOrigin, path, value);
        }
    }

    public override INode SetNodeEntry(INode vfsNode, NodeInfo info)
    {
        lock (this.lockObject) {
            return base.SetNodeEntry(vfsNode, info);
        }
    }

    /// <summary>
    /// The path form shares the lock with SetNodeEntry, so entry writes by node and by path are
    /// ordered with each other.
    /// </summary>
    public override INode SetEntry(INodePath vfsPath, NodeInfo info)
    {
        lock (this.lockObject) {
            return base.SetEntry(vfsPath, info);
        }
    }

    #endregion
}
