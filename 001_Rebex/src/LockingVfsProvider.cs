using System.Collections.Generic;

/// <summary>
/// Serialises every overridden call on one private lock per instance, so only one operation on this
/// wrapper runs at a time. C# lock is reentrant on the same thread, so a base call that re-enters
/// another overridden member of this wrapper does not deadlock.
/// </summary>
internal class LockingVfsProvider : ProviderWrapper
{
    /// <summary>
    /// Private and created per instance, so no outside code can take this lock and block the
    /// wrapper.
    /// </summary>
    private readonly object @lock;

    public LockingVfsProvider(INodeContainer vfsLayer) : base(vfsLayer) => @lock = new object();

    public override INodeInfo ProviderInfo
    {
        get
        {
            // Even the read-only properties take the lock, so they never observe the wrapped
            // provider partway through another operation.
            lock (@lock) return base.ProviderInfo;
        }
    }

    public override string ProviderName
    {
        get
        {
            lock (@lock) return base.ProviderName;
        }
    }

    public override VfsNode Create(VfsNode parentNode, VfsNode childNode)
    {
        lock (@lock) return base.Create(parentNode, childNode);
    }

    public override VfsNode Create(NodePath parentPath, VfsNode childNode)
    {
        lock (@lock) return base.Create(parentPath, childNode);
    }

    public override VfsNode FindNode(NodePath path)
    {
        lock (@lock) return base.FindNode(path);
    }

    public override TNode FindNode<TNode>(NodePath path)
    {
        lock (@lock) return base.FindNode<TNode>(path);
    }

    public override VfsNode Link(VfsNode sourceNode, VfsNode targetNode)
    {
        lock (@lock) return base.Link(sourceNode, targetNode);
    }

    public override VfsNode Link(VfsNode sourceNode, NodePath targetPath)
    {
        lock (@lock) return base.Link(sourceNode, targetPath);
    }

    public override VfsNode Link(NodePath sourcePath, VfsNode targetNode)
    {
        lock (@lock) return base.Link(sourcePath, targetNode);
    }

    public override NodePath GetPath(VfsNode node)
    {
        lock (@lock) return base.GetPath(node);
    }

    public override VfsNode Detach(VfsNode node)
    {
        lock (@lock) return base.Detach(node);
    }

    public override VfsNode Detach(NodePath path)
    {
        lock (@lock) return base.Detach(path);
    }

    public override bool HasNode(VfsNode node)
    {
        lock (@lock) return base.HasNode(node);
    }

    public override bool HasPath(NodePath path)
    {
        lock (@lock) return base.HasPath(path);
    }

    public override IEnumerable<TNode> Scan<TNode>(VfsNode node, NodeKind kind = NodeKind.All)
    {
        // The lock is held only while the base call returns its sequence. Any work done later,
        // while the caller enumerates, runs after the lock is released.
        lock (@lock) return base.Scan<TNode>(node, kind);
    }

    public override IEnumerable<TNode> Scan<TNode>(NodePath path, NodeKind kind = NodeKind.All)
    {
        lock (@lock) return base.Scan<TNode>(path, kind);
    }

    public override NodeAttributes Describe(VfsNode node)
    {
        lock (@lock) return base.Describe(node);
    }

    public override NodeAttributes Describe(NodePath path)
    {
        lock (@lock) return base.Describe(path);
    }

    public override FileTimes Inspect(VfsNode node)
    {
        lock (@lock) return base.Inspect(node);
    }

    public override FileTimes Inspect(NodePath path)
    {
        lock (@lock) return base.Inspect(path);
    }

    public override long Measure(VfsNode node)
    {
        lock (@lock) return base.Measure(node);
    }

    public override long Measure(NodePath path)
    {
        lock (@lock) return base.Measure(path);
    }

    public override IEnumerable<VfsNode> QueryNodes(IEnumerable<NodePath> paths)
    {
        // As with Scan, only the call that produces the sequence is serialised, not its later
        // enumeration.
        lock (@lock) return base.QueryNodes(paths);
    }

    public override IEnumerable<TNode> QueryNodes<TNode>(IEnumerable<NodePath> paths)
    {
        lock (@lock) return base.QueryNodes<TNode>(paths);
    }

    /// <summary>
    /// Keyed per-owner reads share the same lock as writes, so a Read never interleaves with a
    /// Write on this wrapper.
    /// </summary>
    public override T Read<T>(object owner, string key)
    {
        lock (@lock) return base.Read<T>(owner, key);
    }

    public override FileContent Bind(VfsNode node, AccessOptions options)
    {
        lock (@lock) return base.Bind(node, options);
    }

    public override FileContent Bind(NodePath path, AccessOptions options)
    {
        lock (@lock) return base.Bind(path, options);
    }

    /// <summary>
    /// Context creation and the Prepare, Evaluate and Execute steps are each locked separately. A
    /// caller running them in sequence can therefore see other operations interleave between steps.
    /// </summary>
    public override Attachment OpenContext()
    {
        lock (@lock) return base.OpenContext();
    }

    public override Attachment Prepare(string name, Attachment attachment, PropertyStore properties)
    {
        lock (@lock) return base.Prepare(name, attachment, properties);
    }

    public override DirectoryHandle Evaluate(string name, Attachment attachment, PropertyStore properties)
    {
        lock (@lock) return base.Evaluate(name, attachment, properties);
    }

    public override DirectoryNode Execute(string name, Attachment attachment, PropertyStore properties)
    {
        lock (@lock) return base.Execute(name, attachment, properties);
    }

    public override VfsNode Connect(VfsNode newNode, VfsNode oldNode)
    {
        lock (@lock) return base.Connect(newNode, oldNode);
    }

    public override VfsNode Connect(NodePath newNodePath, NodePath oldNodePath)
    {
        lock (@lock) return base.Connect(newNodePath, oldNodePath);
    }

    public override VfsNode Connect(VfsNode newNode, NodePath oldNodePath)
    {
        lock (@lock) return base.Connect(newNode, oldNodePath);
    }

    public override VfsNode Connect(NodePath newNodePath, VfsNode oldNode)
    {
        lock (@lock) return base.Connect(newNodePath, oldNode);
    }

    public override void Attach(INodeContainer container)
    {
        lock (@lock) base.Attach(container);
    }

    /// <summary>
    /// Not taken under the lock, because it only checks disposal and builds a new wrapper. That
    /// wrapper has its own lock, so calls through different wrappers are not serialised against
    /// each other.
    /// </summary>
    public override INodeContainer WrapProvider(INodeContainer layer)
    {
        EnsureNotDisposed();
        return new LockingVfsProvider(layer);
    }

    public override VfsNode AddNamed(VfsNode node, string name)
    {
        lock (@lock) return base.AddNamed(node, name);
    }

    public override VfsNode AddNamed(NodePath path, string name)
    {
        lock (@lock) return base.AddNamed(path, name);
    }

    public override VfsNode Transform(VfsNode node, NodeAttributes attributes)
    {
        lock (@lock) return base.Transform(node, attributes);
    }

    public override VfsNode Transform(NodePath path, NodeAttributes attributes)
    {
        lock (@lock) return base.Transform(path, attributes);
    }

    public override VfsNode Apply(VfsNode node, FileTimes times)
    {
        lock (@lock) return base.Apply(node, times);
    }

    public override VfsNode Apply(NodePath path, FileTimes times)
    {
        lock (@lock) return base.Apply(path, times);
    }

    /// <summary>
    /// Writes hold the same lock as every read and mutation, so a value stored here becomes visible
    /// to the next locked call on any thread.
    /// </summary>
    public override void Write<T>(object owner, string key, T value)
    {
        lock (@lock) base.Write<T>(owner, key, value);
    }

    public override VfsNode Resolve(VfsNode node, FileContent content)
    {
        lock (@lock) return base.Resolve(node, content);
    }

    public override VfsNode Resolve(NodePath path, FileContent content)
    {
        lock (@lock) return base.Resolve(path, content);
    }
}
