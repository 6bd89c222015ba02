using System;
using System.Collections.Generic;

internal class RoutingVfsProvider : ProviderWrapper
{
    private const string exceptionMessage = "Expected vfs provider with IVfsProviderLifecycleServices support";
    private readonly NodeRegistry2 config;
    private IFilterStage vfsHandler;

    public RoutingVfsProvider(INodeContainer vfsLayer) : base(vfsLayer)
    {
        // Only a layer implementing IIdentified can supply alias config and a resolver, so any
        // other layer is rejected with ArgumentException before base state is used.
        if (!(vfsLayer is IIdentified lifecycleLayer)) throw new ArgumentException(exceptionMessage);
        // A null collection becomes an empty registry, so alias resolution never needs a null
        // check later.
        config = lifecycleLayer.NewCollection() ?? new NodeRegistry2();
        // A null resolver falls back to DefaultResolver, so vfsHandler is never null after
        // construction.
        vfsHandler = lifecycleLayer.Current() ?? new DefaultResolver();
    }

    public override VfsNode FindNode(NodePath path)
    {
        EnsureNotDisposed();
        return VfsHandler(path).FindNode(path);
    }

    public override TNode FindNode<TNode>(NodePath path)
    {
        EnsureNotDisposed();
        return VfsHandler(path).FindNode<TNode>(path);
    }

    /// <summary>
    /// Picks the provider for a call. When alias resolution leaves the path unchanged, the wrapped
    /// provider handles it. When the path changes, the resolver supplies the provider for the
    /// resolved path. Either way, callers still pass the original path to the chosen provider.
    /// </summary>
    IVfsProvider VfsHandler(NodePath path)
    {
        var tpl = TrypgetVfsHandler(path);
        return tpl.Item2 != path ? vfsHandler.GetProvider(tpl.Item2) : WrappedProvider;
    }

    /// <summary>
    /// Follows chained aliases until ResolveAliasPath reports no further alias (Item1 false). The
    /// returned Item2 is the last path it produced, for example a to b to c gives c. Termination
    /// relies on the registry eventually returning false.
    /// </summary>
    Tuple<bool, NodePath> TrypgetVfsHandler(NodePath path)
    {
        // The seed flag is never read, because the do-while calls ResolveAliasPath at least once
        // before testing Item1.
        var res = Tuple.Create(false, path);
        do
        {
            res = config.ResolveAliasPath(res.Item2);
        }
        while (res.Item1);
        return res;
    }

    public override bool HasPath(NodePath path)
    {
        EnsureNotDisposed();
        return VfsHandler(path).HasPath(path);
    }

    public override bool HasNode(VfsNode node)
    {
        EnsureNotDisposed();
        // Node-based overloads route by the node's full path, so a node reached through an alias
        // goes to the same provider as its path overload.
        return VfsHandler(VfsNodeExtensions.GetFullPath(node)).HasNode(node);
    }

    public override VfsNode Create(VfsNode parentNode, VfsNode childNode)
    {
        EnsureNotDisposed();
        return VfsHandler(VfsNodeExtensions.GetFullPath(parentNode)).Create(parentNode, childNode);
    }

    public override VfsNode Create(NodePath parentPath, VfsNode childNode) => VfsHandler(parentPath).Create(parentPath, childNode);

    public override VfsNode AddNamed(VfsNode node, string name)
    {
        EnsureNotDisposed();
        return VfsHandler(VfsNodeExtensions.GetFullPath(node)).AddNamed(node, name);
    }

    public override VfsNode AddNamed(NodePath path, string name)
    {
        EnsureNotDisposed();
        return VfsHandler(path).AddNamed(path, name);
    }

    public override VfsNode Link(VfsNode sourceNode, VfsNode targetNode)
    {
        EnsureNotDisposed();
        // Links are routed by the target's location, not the source's, so the provider owning the
        // destination performs the link.
        return VfsHandler(VfsNodeExtensions.GetFullPath(targetNode)).Link(sourceNode, targetNode);
    }

    public override VfsNode Link(VfsNode sourceNode, NodePath targetPath)
    {
        EnsureNotDisposed();
        return VfsHandler(targetPath).Link(sourceNode, targetPath);
    }

    public override VfsNode Link(NodePath sourcePath, VfsNode targetNode)
    {
        EnsureNotDisposed();
        return VfsHandler(VfsNodeExtensions.GetFullPath(targetNode)).Link(sourcePath, targetNode);
    }

    public override VfsNode Connect(VfsNode newNode, VfsNode oldNode)
    {
        EnsureNotDisposed();
        // Routing uses the path where the new node will appear, the old node's path plus the new
        // node's name, rather than either node's own path.
        return VfsHandler(oldNode.Path.Combine(newNode.Name)).Connect(newNode, oldNode);
    }

    public override VfsNode Connect(NodePath newNodePath, NodePath oldNodePath)
    {
        EnsureNotDisposed();
        return VfsHandler(oldNodePath.Combine(newNodePath.Name)).Connect(newNodePath, oldNodePath);
    }

    public override VfsNode Connect(NodePath newNodePath, VfsNode oldNode)
    {
        EnsureNotDisposed();
        return VfsHandler(oldNode.Path.Combine(newNodePath.Name)).Connect(newNodePath, oldNode);
    }

    public override VfsNode Connect(VfsNode newNode, NodePath oldNodePath)
    {
        EnsureNotDisposed();
        // Unlike the other Connect overloads, this one passes the new node's mount source to the
        // chosen provider instead of the node itself.
        return VfsHandler(oldNodePath.Combine(newNode.Name)).Connect(VfsNodeExtensions.GetMountSource(newNode), oldNodePath);
    }

    public override VfsNode Detach(VfsNode node)
    {
        EnsureNotDisposed();
        return VfsHandler(VfsNodeExtensions.GetFullPath(node)).Detach(node);
    }

    public override VfsNode Detach(NodePath path)
    {
        EnsureNotDisposed();
        return VfsHandler(path).Detach(path);
    }

    public override FileContent Bind(NodePath path, AccessOptions options)
    {
        EnsureNotDisposed();
        return VfsHandler(path).Bind(path, options);
    }

    public override FileContent Bind(VfsNode node, AccessOptions options)
    {
        EnsureNotDisposed();
        return VfsHandler(VfsNodeExtensions.GetFullPath(node)).Bind(node, options);
    }

    public override VfsNode Resolve(NodePath path, FileContent content)
    {
        EnsureNotDisposed();
        return VfsHandler(path).Resolve(path, content);
    }

    public override VfsNode Resolve(VfsNode node, FileContent content)
    {
        EnsureNotDisposed();
        return VfsHandler(VfsNodeExtensions.GetFullPath(node)).Resolve(node, content);
    }

    public override VfsNode Transform(VfsNode node, NodeAttributes attributes)
    {
        EnsureNotDisposed();
        return VfsHandler(VfsNodeExtensions.GetFullPath(node)).Transform(node, attributes);
    }

    public override VfsNode Transform(NodePath path, NodeAttributes attributes)
    {
        EnsureNotDisposed();
        return VfsHandler(path).Transform(path, attributes);
    }

    public override long Measure(VfsNode node)
    {
        EnsureNotDisposed();
        return VfsHandler(VfsNodeExtensions.GetFullPath(node)).Measure(node);
    }

    public override long Measure(NodePath path)
    {
        EnsureNotDisposed();
        return VfsHandler(path).Measure(path);
    }

    public override NodeAttributes Describe(VfsNode node)
    {
        EnsureNotDisposed();
        return VfsHandler(VfsNodeExtensions.GetFullPath(node)).Describe(node);
    }

    public override NodeAttributes Describe(NodePath path)
    {
        EnsureNotDisposed();
        return VfsHandler(path).Describe(path);
    }

    public override FileTimes Inspect(VfsNode node)
    {
        EnsureNotDisposed();
        return VfsHandler(VfsNodeExtensions.GetFullPath(node)).Inspect(node);
    }

    public override FileTimes Inspect(NodePath path)
    {
        EnsureNotDisposed();
        return VfsHandler(path).Inspect(path);
    }

    public override VfsNode Apply(VfsNode node, FileTimes times)
    {
        EnsureNotDisposed();
        return VfsHandler(VfsNodeExtensions.GetFullPath(node)).Apply(node, times);
    }

    public override VfsNode Apply(NodePath path, FileTimes times)
    {
        EnsureNotDisposed();
        return VfsHandler(path).Apply(path, times);
    }

    public override IEnumerable<TNode> Scan<TNode>(VfsNode node, NodeKind kind = NodeKind.All)
    {
        EnsureNotDisposed();
        return VfsHandler(VfsNodeExtensions.GetFullPath(node)).Scan<TNode>(node, kind);
    }

    public override IEnumerable<TNode> Scan<TNode>(NodePath path, NodeKind kind = NodeKind.All)
    {
        EnsureNotDisposed();
        return VfsHandler(path).Scan<TNode>(path, kind);
    }

    public override NodePath GetPath(VfsNode node)
    {
        EnsureNotDisposed();
        return VfsHandler(VfsNodeExtensions.GetFullPath(node)).GetPath(node);
    }

    /// <summary>
    /// Replaces the resolver outright, so any stage registered earlier stops being consulted for
    /// routing. The base class is also told, keeping both views in step.
    /// </summary>
    public override void Register(IFilterStage stage)
    {
        EnsureNotDisposed();
        vfsHandler = stage;
        base.Register(stage);
    }

    /// <summary>
    /// Remove returns the resolver to keep using, and its result replaces the field. The base
    /// unregistration runs afterwards.
    /// </summary>
    public override void Unregister(IFilterStage stage)
    {
        EnsureNotDisposed();
        vfsHandler = vfsHandler.Remove(stage);
        base.Unregister(stage);
    }

    /// <summary>
    /// Each wrapped layer gets its own RoutingVfsProvider, with alias config and resolver read from
    /// that layer. The layer must therefore also implement IIdentified.
    /// </summary>
    public override INodeContainer WrapProvider(INodeContainer layer)
    {
        EnsureNotDisposed();
        return new RoutingVfsProvider(layer);
    }
}
