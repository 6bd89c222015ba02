/*
 * Serializes access to a wrapped node container. Every override here except WrapProvider takes one
 * private monitor and forwards the call unchanged to the ProviderWrapper base, so calls on the
 * same instance run one at a time. The lock belongs to the instance, so two LockingVfsProvider
 * objects do not exclude each other, even when they sit over the same layer. Only the single
 * forwarded call is covered. A caller that chains several calls, or that enumerates a returned
 * sequence later, gets no atomicity across those steps.
 */
using System.Collections.Generic;

internal class LockingVfsProvider : ProviderWrapper
{
    /// <summary>
    /// Monitor object shared by every locking override of this instance. Because it is private,
    /// outside code cannot lock on it and so cannot hold up these calls. C# lock is reentrant, so
    /// if a base call re-enters another override on the same thread, that thread does not deadlock.
    /// </summary>
    private readonly object @lock;

    /// <summary>
    /// Each instance gets a fresh lock object. It is assigned in the constructor, before any member
    /// can run, so every override finds it set.
    /// </summary>
    public LockingVfsProvider(INodeContainer vfsLayer) : base(vfsLayer) => @lock = new object();

    public override INodeInfo Children
    {
        get
        {
            // The property getters use the same lock as the operations, so a read cannot overlap a
            // Create, Move or DetachNode on this instance.
            lock (@lock) return base.Children;
        }
    }

    public override string Description
    {
        get
        {
            lock (@lock) return base.Description;
        }
    }

    public override VfsNode Create(VfsNode parentNode, VfsNode childNode)
    {
        // Node-based and path-based overloads share one lock, so threads that mix the two forms
        // are still serialized against each other.
        lock (@lock) return base.Create(parentNode, childNode);
    }

    public override VfsNode Create(NodePath parentPath, VfsNode childNode)
    {
        lock (@lock) return base.Create(parentPath, childNode);
    }

    public override VfsNode ExtractNode(NodePath path)
    {
        lock (@lock) return base.ExtractNode(path);
    }

    public override TNode ExtractNode<TNode>(NodePath path)
    {
        lock (@lock) return base.ExtractNode<TNode>(path);
    }

    public override VfsNode Join(VfsNode sourceNode, VfsNode targetNode)
    {
        lock (@lock) return base.Join(sourceNode, targetNode);
    }

    public override VfsNode Join(VfsNode sourceNode, NodePath targetPath)
    {
        lock (@lock) return base.Join(sourceNode, targetPath);
    }

    public override VfsNode Join(NodePath sourcePath, VfsNode targetNode)
    {
        lock (@lock) return base.Join(sourcePath, targetNode);
    }

    public override NodePath ToNode(VfsNode node)
    {
        lock (@lock) return base.ToNode(node);
    }

    public override VfsNode DetachNode(VfsNode node)
    {
        lock (@lock) return base.DetachNode(node);
    }

    public override VfsNode DetachByPath(NodePath path)
    {
        lock (@lock) return base.DetachByPath(path);
    }

    public override bool CanAdoptNode(VfsNode node)
    {
        lock (@lock) return base.CanAdoptNode(node);
    }

    public override bool CanAdoptPath(NodePath path)
    {
        lock (@lock) return base.CanAdoptPath(path);
    }

    public override IEnumerable<TNode> GetChildren<TNode>(VfsNode node, NodeKind kind = NodeKind.All)
    {
        // Only the call that produces the sequence runs under the lock. If the base returns a
        // lazily evaluated sequence, the caller enumerates it after the lock has been released.
        lock (@lock) return base.GetChildren<TNode>(node, kind);
    }

    public override IEnumerable<TNode> GetChildrenByPath<TNode>(NodePath path, NodeKind kind = NodeKind.All)
    {
        lock (@lock) return base.GetChildrenByPath<TNode>(path, kind);
    }

    public override NodeAttributes GetAttributes(VfsNode node)
    {
        lock (@lock) return base.GetAttributes(node);
    }

    public override NodeAttributes GetAttributesByPath(NodePath path)
    {
        lock (@lock) return base.GetAttributesByPath(path);
    }

    public override FileTimes Resolve(VfsNode node)
    {
        lock (@lock) return base.Resolve(node);
    }

    public override FileTimes Resolve(NodePath path)
    {
        lock (@lock) return base.Resolve(path);
    }

    public override long GetLength(VfsNode node)
    {
        lock (@lock) return base.GetLength(node);
    }

    public override long GetLengthByPath(NodePath path)
    {
        lock (@lock) return base.GetLengthByPath(path);
    }

    public override IEnumerable<VfsNode> GetChildren(IEnumerable<NodePath> paths)
    {
        // As with the other sequence-returning calls, the lock covers only obtaining the result,
        // not its later enumeration.
        lock (@lock) return base.GetChildren(paths);
    }

    public override IEnumerable<TNode> GetChildren<TNode>(IEnumerable<NodePath> paths)
    {
        lock (@lock) return base.GetChildren<TNode>(paths);
    }

    public override T ReadExtendedProperty<T>(object owner, string key)
    {
        // Reads and WriteExtendedProperty take the same lock, so on this instance a read sees the
        // state either before or after a concurrent write, never during it.
        lock (@lock) return base.ReadExtendedProperty<T>(owner, key);
    }

    public override FileContent Lookup(VfsNode node, AccessOptions options)
    {
        lock (@lock) return base.Lookup(node, options);
    }

    public override FileContent Lookup(NodePath path, AccessOptions options)
    {
        lock (@lock) return base.Lookup(path, options);
    }

    /// <summary>
    /// Root and the CreateFolderEntry, CreateFileNode and CreateDirectoryNode steps are each locked separately. A
    /// caller running them in sequence can therefore see other operations interleave between steps.
    /// </summary>
    public override Attachment Root()
    {
        lock (@lock) return base.Root();
    }

    public override Attachment CreateFolderEntry(string name, Attachment attachment, PropertyStore properties)
    {
        lock (@lock) return base.CreateFolderEntry(name, attachment, properties);
    }

    public override DirectoryHandle CreateFileNode(string name, Attachment attachment, PropertyStore properties)
    {
        lock (@lock) return base.CreateFileNode(name, attachment, properties);
    }

    public override DirectoryNode CreateDirectoryNode(string name, Attachment attachment, PropertyStore properties)
    {
        lock (@lock) return base.CreateDirectoryNode(name, attachment, properties);
    }

    public override VfsNode Move(VfsNode newNode, VfsNode oldNode)
    {
        // All four Move overloads lock here. A move therefore cannot interleave with a Create,
        // Join or DetachNode issued through this instance.
        lock (@lock) return base.Move(newNode, oldNode);
    }

    public override VfsNode Move(NodePath newNodePath, NodePath oldNodePath)
    {
        lock (@lock) return base.Move(newNodePath, oldNodePath);
    }

    public override VfsNode Move(VfsNode newNode, NodePath oldNodePath)
    {
        lock (@lock) return base.Move(newNode, oldNodePath);
    }

    public override VfsNode Move(NodePath newNodePath, VfsNode oldNode)
    {
        lock (@lock) return base.Move(newNodePath, oldNode);
    }

    public override void Attach(INodeContainer container)
    {
        // Attaching a container is serialized with the node operations, so no other call on this
        // instance runs while the attachment changes.
        lock (@lock) base.Attach(container);
    }

    public override INodeContainer WrapProvider(INodeContainer layer)
    {
        // This method takes no lock because it only builds a new wrapper. That wrapper has its own
        // lock object, so calls through it are not serialized against calls through this one.
        EnsureNotDisposed();
        return new LockingVfsProvider(layer);
    }

    public override VfsNode Child(VfsNode node, string name)
    {
        lock (@lock) return base.Child(node, name);
    }

    public override VfsNode Child(NodePath path, string name)
    {
        lock (@lock) return base.Child(path, name);
    }

    public override VfsNode Insert(VfsNode node, NodeAttributes attributes)
    {
        lock (@lock) return base.Insert(node, attributes);
    }

    public override VfsNode Insert(NodePath path, NodeAttributes attributes)
    {
        lock (@lock) return base.Insert(path, attributes);
    }

    public override VfsNode Attach(VfsNode node, FileTimes times)
    {
        lock (@lock) return base.Attach(node, times);
    }

    public override VfsNode Attach(NodePath path, FileTimes times)
    {
        lock (@lock) return base.Attach(path, times);
    }

    public override void WriteExtendedProperty<T>(object owner, string key, T value)
    {
        lock (@lock) base.WriteExtendedProperty<T>(owner, key, value);
    }

    public override VfsNode SetContent(VfsNode node, FileContent content)
    {
        lock (@lock) return base.SetContent(node, content);
    }

    public override VfsNode SetContent(NodePath path, FileContent content)
    {
        lock (@lock) return base.SetContent(path, content);
    }
}
