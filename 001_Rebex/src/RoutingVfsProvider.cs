/*
 * Routes each node operation to a provider chosen from its path. The path is passed through an
 * alias registry until no further resolution is reported. If the final path differs from the
 * input, the resolver supplies the provider; otherwise the wrapped provider handles the call. Node
 * overloads first turn the node into its full path, Join routes by its target, and Move routes by
 * the old location combined with the new name. The constructor takes the registry and resolver
 * from the layer, and SetOwner and ReleaseOwner can later replace the resolver.
 */
using System;
using System.Collections.Generic;

internal class RoutingVfsProvider : ProviderWrapper
{
    private const string exceptionMessage = "Expected vfs provider with IVfsProviderLifecycleServices support";
    /// <summary>
    /// Alias registry used by TrypgetVfsHandler. It is set once in the constructor.
    /// </summary>
    private readonly NodeRegistry2 config;
    /// <summary>
    /// Resolver that maps a resolved path to a provider. It is consulted on every routed call and
    /// is reassigned by SetOwner and ReleaseOwner.
    /// </summary>
    private IFilterStage vfsHandler;

    public RoutingVfsProvider(INodeContainer vfsLayer) : base(vfsLayer)
    {
        // The layer must implement IIdentified, or the constructor throws ArgumentException. The
        // null-coalescing fallbacks supply a fresh registry or a DefaultResolver when the layer
        // provides none.
        if (!(vfsLayer is IIdentified lifecycleLayer)) throw new ArgumentException(exceptionMessage);
        config = lifecycleLayer.GetBackend() ?? new NodeRegistry2();
        vfsHandler = lifecycleLayer.GetOwner() ?? new DefaultResolver();
    }

    public override VfsNode ExtractNode(NodePath path)
    {
        EnsureNotDisposed();
        // The cast throws InvalidCastException if the chosen provider does not implement
        // INodeQuery. Like every routed call, it passes on the original path, not the resolved
        // one.
        return ((INodeQuery)VfsHandler(path)).ExtractNode(path);
    }

    public override TNode ExtractNode<TNode>(NodePath path)
    {
        EnsureNotDisposed();
        return ((INodeQuery)VfsHandler(path)).ExtractNode<TNode>(path);
    }

    /// <summary>
    /// Picks the provider for a path. Continuing the example in TrypgetVfsHandler, the final path
    /// /b differs from /a, so vfsHandler.GetProvider(/b) is returned. When the final path equals
    /// the input, WrappedProvider is used.
    /// </summary>
    IVfsProvider VfsHandler(NodePath path)
    {
        var tpl = TrypgetVfsHandler(path);
        return tpl.Item2 != path ? vfsHandler.GetProvider(tpl.Item2) : WrappedProvider;
    }

    Tuple<bool, NodePath> TrypgetVfsHandler(NodePath path)
    {
        // The tuple is seeded with false, and the do-while loop runs its body at least once. Each
        // pass feeds the previous result path back in. The loop stops at the first result whose
        // flag is false, which follows chained aliases. Example: if /a resolves to (true, /b) and
        // /b resolves to (false, /b), the method returns (false, /b).
        var res = Tuple.Create(false, path);
        do
        {
            res = config.ResolveAliasPath(res.Item2);
        }
        while (res.Item1);
        return res;
    }

    public override bool CanAdoptPath(NodePath path)
    {
        EnsureNotDisposed();
        return ((INodeQuery)VfsHandler(path)).CanAdoptPath(path);
    }

    public override bool CanAdoptNode(VfsNode node)
    {
        EnsureNotDisposed();
        // Node overloads route by GetFullPath, so a node is served by the same provider that would
        // handle its path.
        return ((INodeQuery)VfsHandler(VfsNodeExtensions.GetFullPath(node))).CanAdoptNode(node);
    }

    public override VfsNode Create(VfsNode parentNode, VfsNode childNode)
    {
        EnsureNotDisposed();
        return VfsHandler(VfsNodeExtensions.GetFullPath(parentNode)).Create(parentNode, childNode);
    }

    public override VfsNode Create(NodePath parentPath, VfsNode childNode) => VfsHandler(parentPath).Create(parentPath, childNode);

    public override VfsNode Child(VfsNode node, string name)
    {
        EnsureNotDisposed();
        return VfsHandler(VfsNodeExtensions.GetFullPath(node)).Child(node, name);
    }

    public override VfsNode Child(NodePath path, string name)
    {
        EnsureNotDisposed();
        return VfsHandler(path).Child(path, name);
    }

    public override VfsNode Join(VfsNode sourceNode, VfsNode targetNode)
    {
        EnsureNotDisposed();
        // Both Join overloads that take a target node route by the target's full path, not the
        // source's. The source may therefore be resolved elsewhere by the chosen provider.
        return VfsHandler(VfsNodeExtensions.GetFullPath(targetNode)).Join(sourceNode, targetNode);
    }

    public override VfsNode Join(VfsNode sourceNode, NodePath targetPath)
    {
        EnsureNotDisposed();
        return VfsHandler(targetPath).Join(sourceNode, targetPath);
    }

    public override VfsNode Join(NodePath sourcePath, VfsNode targetNode)
    {
        EnsureNotDisposed();
        return VfsHandler(VfsNodeExtensions.GetFullPath(targetNode)).Join(sourcePath, targetNode);
    }

    public override VfsNode Move(VfsNode newNode, VfsNode oldNode)
    {
        EnsureNotDisposed();
        // The route is computed from oldNode.Path combined with newNode.Name, not from either
        // node's own full path.
        return VfsHandler(oldNode.Path.Combine(newNode.Name)).Move(newNode, oldNode);
    }

    public override VfsNode Move(NodePath newNodePath, NodePath oldNodePath)
    {
        EnsureNotDisposed();
        return VfsHandler(oldNodePath.Combine(newNodePath.Name)).Move(newNodePath, oldNodePath);
    }

    public override VfsNode Move(NodePath newNodePath, VfsNode oldNode)
    {
        EnsureNotDisposed();
        return VfsHandler(oldNode.Path.Combine(newNodePath.Name)).Move(newNodePath, oldNode);
    }

    public override VfsNode Move(VfsNode newNode, NodePath oldNodePath)
    {
        EnsureNotDisposed();
        // Unlike the other Move overloads, this one hands the chosen provider
        // GetMountSource(newNode) instead of newNode, while routing still uses newNode.Name.
        return VfsHandler(oldNodePath.Combine(newNode.Name)).Move(VfsNodeExtensions.GetMountSource(newNode), oldNodePath);
    }

    public override VfsNode DetachNode(VfsNode node)
    {
        EnsureNotDisposed();
        return VfsHandler(VfsNodeExtensions.GetFullPath(node)).DetachNode(node);
    }

    public override VfsNode DetachByPath(NodePath path)
    {
        EnsureNotDisposed();
        return VfsHandler(path).DetachByPath(path);
    }

    public override FileContent Lookup(NodePath path, AccessOptions options)
    {
        EnsureNotDisposed();
        return VfsHandler(path).Lookup(path, options);
    }

    public override FileContent Lookup(VfsNode node, AccessOptions options)
    {
        EnsureNotDisposed();
        return VfsHandler(VfsNodeExtensions.GetFullPath(node)).Lookup(node, options);
    }

    public override VfsNode SetContent(NodePath path, FileContent content)
    {
        EnsureNotDisposed();
        return VfsHandler(path).SetContent(path, content);
    }

    public override VfsNode SetContent(VfsNode node, FileContent content)
    {
        EnsureNotDisposed();
        return VfsHandler(VfsNodeExtensions.GetFullPath(node)).SetContent(node, content);
    }

    public override VfsNode Insert(VfsNode node, NodeAttributes attributes)
    {
        EnsureNotDisposed();
        return VfsHandler(VfsNodeExtensions.GetFullPath(node)).Insert(node, attributes);
    }

    public override VfsNode Insert(NodePath path, NodeAttributes attributes)
    {
        EnsureNotDisposed();
        return VfsHandler(path).Insert(path, attributes);
    }

    public override long GetLength(VfsNode node)
    {
        EnsureNotDisposed();
        return VfsHandler(VfsNodeExtensions.GetFullPath(node)).GetLength(node);
    }

    public override long GetLengthByPath(NodePath path)
    {
        EnsureNotDisposed();
        return VfsHandler(path).GetLengthByPath(path);
    }

    public override NodeAttributes GetAttributes(VfsNode node)
    {
        EnsureNotDisposed();
        return VfsHandler(VfsNodeExtensions.GetFullPath(node)).GetAttributes(node);
    }

    public override NodeAttributes GetAttributesByPath(NodePath path)
    {
        EnsureNotDisposed();
        return VfsHandler(path).GetAttributesByPath(path);
    }

    public override FileTimes Resolve(VfsNode node)
    {
        EnsureNotDisposed();
        return VfsHandler(VfsNodeExtensions.GetFullPath(node)).Resolve(node);
    }

    public override FileTimes Resolve(NodePath path)
    {
        EnsureNotDisposed();
        return VfsHandler(path).Resolve(path);
    }

    public override VfsNode Attach(VfsNode node, FileTimes times)
    {
        EnsureNotDisposed();
        return VfsHandler(VfsNodeExtensions.GetFullPath(node)).Attach(node, times);
    }

    public override VfsNode Attach(NodePath path, FileTimes times)
    {
        EnsureNotDisposed();
        return VfsHandler(path).Attach(path, times);
    }

    public override IEnumerable<TNode> GetChildren<TNode>(VfsNode node, NodeKind kind = NodeKind.All)
    {
        EnsureNotDisposed();
        // The provider is chosen when this method is called, and the returned sequence comes
        // straight from that provider.
        return VfsHandler(VfsNodeExtensions.GetFullPath(node)).GetChildren<TNode>(node, kind);
    }

    public override IEnumerable<TNode> GetChildrenByPath<TNode>(NodePath path, NodeKind kind = NodeKind.All)
    {
        EnsureNotDisposed();
        return VfsHandler(path).GetChildrenByPath<TNode>(path, kind);
    }

    public override NodePath ToNode(VfsNode node)
    {
        EnsureNotDisposed();
        return VfsHandler(VfsNodeExtensions.GetFullPath(node)).ToNode(node);
    }

    public override void SetOwner(IFilterStage stage)
    {
        EnsureNotDisposed();
        // The stage replaces the resolver before the base registration runs, so every later routed
        // call uses it.
        vfsHandler = stage;
        base.SetOwner(stage);
    }

    /// <summary>
    /// The stage is merged with the current resolver (Combine), and the result replaces the field. The
    /// base unregistration runs afterwards with the stage alone.
    /// </summary>
    public override void ReleaseOwner(IFilterStage stage)
    {
        EnsureNotDisposed();
        vfsHandler = vfsHandler.Combine(stage);
        base.ReleaseOwner(stage);
    }

    public override INodeContainer WrapProvider(INodeContainer layer)
    {
        EnsureNotDisposed();
        // The new router repeats the constructor check on layer, so a layer without IIdentified
        // makes this method throw ArgumentException.
        return new RoutingVfsProvider(layer);
    }
}
